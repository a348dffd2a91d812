/*
 * Provides WinForms helpers for placing, sizing and showing forms, and small controls that cache
 * their preferred size. FormEx brings forms forward from any thread, centres them on an owner, a
 * control or a screen, and sizes a form's client area from its docked children's preferred sizes.
 * InputBox builds a one-column RCLayout pane holding a message label and a caller's control, shows
 * it modally, and can close it after a countdown run on a background thread. GroupBox2, LabelHost
 * and Label2 wrap a single child or label; LabelHost and Label2 recompute their preferred size
 * only after a property that affects it changes. Insets and RCCover hold plain values for the
 * layout code.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Threading;
using WinFormsKeys = System.Windows.Forms.Keys;
using MyPoint = System.Drawing.Point;
using Quarelix.Core.UI; // FontEx

namespace Quarelix.Core.UI
{
	public static class FormEx
	{
		/// <summary>
		/// Cached delegate so BeginInvoke can re-enter BringToFront2 on the form's UI thread
		/// without building a new delegate on each call.
		/// </summary>
		static Action<Form> callBringToFront2 = BringToFront2;

		public static void BringToFront2(this Form f)
		{
			if (f == null)
				return;

			// Off the UI thread the call is only posted, and only while the form still has a live
			// handle; exceptions are swallowed because the form can be disposed between the check
			// and the post.
			if (f.InvokeRequired)
			{
				try
				{
					if (f.IsHandleCreated && !f.IsDisposed)
						f.BeginInvoke(callBringToFront2, f);
				}
				catch { }
			}
			else
			{
				f.Show(); // smoother than running the other code after the form is already visible - messes up the placement of the titlebar

				// A minimized form would stay minimized after Activate, so it is restored first.
				if (f.WindowState == FormWindowState.Minimized)
				{
					f.WindowState = FormWindowState.Normal;
				}

				f.Activate();
				f.BringToFront();
				f.Focus();
			}
		}

		/// <summary>
		/// Holds each form that has gone through Show2 at least once; the first call is told apart
		/// from later ones by a lookup here.
		/// </summary>
		static Hashtable htForms = new Hashtable();

		/// <summary>
		/// Decides whether the form must be re-centred before it is shown, using the restored
		/// bounds of a minimized form so its real position is judged.
		/// </summary>
		public static void Show2(this Form f)
		{
			Rectangle b = Rectangle.Empty;
			if (f.WindowState == FormWindowState.Minimized)
				b = f.RestoreBounds;
			else
				b = f.Bounds;

			bool docenter = false;

			// First show: the form is registered and removed again on Disposed, so the table drops
			// disposed forms. An untouched Location of (0,0) is taken as never placed and triggers
			// centring.
			if (htForms[f] == null)
			{
				htForms[f] = f;
				f.Disposed += delegate { htForms.Remove(f); };
				docenter = f.Location == System.Drawing.Point.Empty;
			}
			else
			{
				if (!f.Visible)
				{
					Form owner = f.Owner;
					if (owner != null)
					{
						Rectangle o = Rectangle.Empty;
						if (owner.WindowState == FormWindowState.Minimized)
							o = owner.RestoreBounds;
						else
							o = owner.Bounds;

						// A hidden form that is shown again is centred only if it sits on a
						// different screen from its owner, so it follows an owner moved to another
						// monitor.
						docenter = ScreenUtils.MostOverlap(b) != ScreenUtils.MostOverlap(o);
					}
				}
			}

			// Also centres whenever ScreenUtils.IsOnScreen rejects the current bounds with 0.6 as
			// its argument; the owner is preferred, otherwise the screen the form overlaps most.
			if (docenter || !ScreenUtils.IsOnScreen(b, 0.6))
			{
				Form owner = f.Owner;
				if (owner != null && !owner.IsDisposed)
				{
					CenterOn(f, owner);
				}
				else
				{
					Screen s = ScreenUtils.MostOverlap(b);
					CenterOn(f, s);
				}
			}

			if (f.WindowState == FormWindowState.Minimized)
			{
				f.WindowState = FormWindowState.Normal;
				f.Activate();
			}

			f.Show();
			f.Focus();
		}

		/// <summary>
		/// A null host centres the form on the primary screen's working area. Example: host at
		/// (100,100) sized 400x300 and form 200x100 give x = 100 + (400-200)/2 = 200 and y = 100 +
		/// (300-100)/2 = 200.
		/// </summary>
		public static void CenterOn(this Form f, Control host)
		{
			// Manual start position keeps Show from overriding the Location set here.
			f.StartPosition = FormStartPosition.Manual;

			int x, y, w, h;

			if (f.WindowState == FormWindowState.Minimized)
			{
				Rectangle rec = f.RestoreBounds;
				w = rec.Width;
				h = rec.Height;
			}
			else
			{
				System.Drawing.Size fsize = f.Size;
				w = fsize.Width;
				h = fsize.Height;
			}

			if (host == null)
			{
				Rectangle wa = Screen.PrimaryScreen.WorkingArea;
				x = wa.X + (wa.Width - w) / 2;
				y = wa.Y + (wa.Height - h) / 2;
				f.Location = new MyPoint(x, y);
			}
			else
			{
				// A Form's Location is already in screen coordinates; for other controls their own
				// top left corner is converted to screen coordinates.
				System.Drawing.Point p = (host is Form) ? host.Location : host.PointToScreen(System.Drawing.Point.Empty);
				x = p.X + (host.Width - w) / 2;
				y = p.Y + (host.Height - h) / 2;
				f.Location = new MyPoint(x, y);
			}

			// if host was mostly off screen there were issues
			// it didnt seem to try center on the part of the host that was on screen
			System.Drawing.Point p2 = ScreenUtils.FitOnScreen(x, y, w, h);
			f.Location = new MyPoint(x + p2.X, y + p2.Y);
		}

		/// <summary>
		/// Centres on the screen's working area only; unlike the host overload, no FitOnScreen
		/// offset is applied.
		/// </summary>
		public static void CenterOn(this Form f, Screen s)
		{
			System.Drawing.Size size = System.Drawing.Size.Empty;
			if (f.WindowState == FormWindowState.Minimized)
				size = f.RestoreBounds.Size;
			else
				size = f.Size;

			int w = size.Width;
			int h = size.Height;
			Rectangle wa = s.WorkingArea;
			int x = wa.X + (wa.Width - w) / 2;
			int y = wa.Y + (wa.Height - h) / 2;
			f.Location = new MyPoint(x, y);
		}

        /// <summary>
        /// Fill children contribute their largest width and height, Left/Right children add their
        /// widths and Top/Bottom children add their heights. Only direct children are considered.
        /// Example: fill 300x200, one Left child 100 wide and one Top child 50 tall give 400x250.
        /// </summary>
        public static System.Drawing.Size PackSize(this Form f)
		{
			// Try to be intelligent in packing all the controls and sized them to best fit the dialog

			List<Control> left = Find(f, DockStyle.Left, DockStyle.Right);
			List<Control> top = Find(f, DockStyle.Top, DockStyle.Bottom);
			List<Control> fill = Find(f, DockStyle.Fill);
			Hashtable ht = new Hashtable();
			foreach (Control k in f.Controls)
				ht[k] = k.PreferredSize;			

			int fillHeight = 0;
			int fillWidth = 0;
			foreach (Control c in fill)
			{
				System.Drawing.Size size = (System.Drawing.Size)ht[c];
				if (size.Height > fillHeight) fillHeight = size.Height;
				if (size.Width > fillWidth) fillWidth = size.Width;
			}

			foreach (Control c in left)
			{
				System.Drawing.Size size = (System.Drawing.Size)ht[c];
				fillWidth += size.Width;
			}

			foreach (Control c in top)
			{
				System.Drawing.Size size = (System.Drawing.Size)ht[c];
				fillHeight += size.Height;
			}

			// if there are any controls with dock style none, we need to do a proper dialog size
			foreach (Control c in f.Controls)
			{
				System.Drawing.Size size = (System.Drawing.Size)ht[c];
				if (size.Width > fillWidth) fillWidth = size.Width;
				if (size.Height > fillHeight) fillHeight = size.Height;
			}

			// The cap is 90% of the working area of the owner's screen, or of the form's own
			// screen when it has no owner; 1920x1080 caps at 1728x972.
			Form owner = f.Owner != null ? f.Owner : f;
			Screen s = Screen.FromControl(owner);
			int width = Math.Min(fillWidth, (int)(s.WorkingArea.Width * 0.9));
			int height = Math.Min(fillHeight, (int)(s.WorkingArea.Height * 0.9));
			return new System.Drawing.Size(width, height);
		}


		/// <summary>
		/// The extra space is added after the 90% cap, so the final client size can exceed it.
		/// </summary>
		public static void Pack(this Form f, int extraWidth = 0, int extraHeight = 0)
		{
			System.Drawing.Size size = PackSize(f);
			size.Width += extraWidth;
			size.Height += extraHeight;
			f.ClientSize = size;
		}

		static List<Control> Find(Form f, params DockStyle[] ds)
		{
			List<Control> list = new List<Control>();

			foreach (Control c in f.Controls)
			{
				if (ds.Contains(c.Dock))
					list.Add(c);
			}

			return list;
		}
	}

	public class GroupBox2 : GroupBox
	{
		ToolTip2 tip = null;
		public GroupBox2() {}
		public GroupBox2(Control c) { setControl(c); }
		public GroupBox2(Control c, string text)
			: this(c)
		{
			this.Text = text;
		}

		/// <summary>
		/// The group box holds one child at index 0; passing the current child again does nothing,
		/// and any other control replaces it and is docked to fill.
		/// </summary>
		public void setControl(Control c)
		{
			if (this.Controls.Count > 0)
			{
				if (c == this.Controls[0])
					return;
				this.Controls.RemoveAt(0);
			}
			c.Dock = DockStyle.Fill;
			this.Controls.Add(c);

			if (c is Panel2)
				((Panel2)c).NoMouseEvents = true;
		}

		/// <summary>
		/// Reading gives an empty string until a tip has been created; the first set creates the
		/// ToolTip2 and then sets the text.
		/// </summary>
		public string ToolTip {
			get { if (tip == null) return ""; else return tip.GetToolTip(this); }
			set
			{
				if (tip == null)
				{
					tip = new ToolTip2(this, value);
				}
				tip.SetToolTip(this, value);
			}
		}

		/// <summary>
		/// Adds room for the caption: the text is measured with "WW" appended, width gets 10 more
		/// and height 15 more. Example: child 200x100 and caption 80x13 give max(200,80)+10 = 210
		/// by 100+13+15 = 128.
		/// </summary>
		public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize) 
		{
			if (this.Controls.Count == 0)
				return base.GetPreferredSize(proposedSize);
			
			Control c = this.Controls[0];
			System.Drawing.Size szChild = c.PreferredSize;
			Graphics gr = this.CreateGraphics();

			try
			{
				System.Drawing.SizeF szText = gr.MeasureString(this.Text + "WW", this.Font);
				int width = Math.Max(szChild.Width, (int)szText.Width) + 10;
				int height = szChild.Height + (int)szText.Height + 15;
				return new System.Drawing.Size(width, height);
			}
			finally
			{
				if (gr != null)
					gr.Dispose();
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				if (tip != null)
				{
					tip.Dispose();
					tip = null;
				}
			}
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
		}
	}

	public class InputBox
	{
		class SleepInfo
		{
			/// <summary>
			/// Shared between the dialog's thread and the countdown thread; TimedOut is only set on
			/// the dialog's thread through BeginInvoke and read after ShowDialog returns.
			/// </summary>
			public Dialog<Pane> Dialog;
			public int TimeoutMillis;
			public bool TimedOut = false;
		}

		public static DialogResult Show(Control parent, string title, string message, MessageBoxButtons buttons, Control control, 
			double fillX = 0, double fillY = 0, double alignX = 0, double alignY = 0, Insets insets = null, 
			bool hideCloseButton = false, float? fontSize = null, bool controlBox = true, bool disposeControlOnClose = true, string[] buttonText = null, Icon icon = null,
			int timeoutMillis = 0, DialogResult defaultResult = DialogResult.OK, bool topMost=false, Action<Form, ErrorProvider> callValidateInput=null)
		{
			Label label = new Label() { Text = message, AutoEllipsis=true };
			// One column; row 0 holds the message label and row 1 the caller's control, which is
			// the only row set to expand and shrink.
			RCLayout rc2 = new RCLayout(1);
			rc2.OverallInsets = new Insets(5);
			rc2.ParamDefault.gap = 8;
			rc2.Col[0].expand = 1;
			rc2.Col[0].shrink = 1;
			rc2.Row[1].expand = 1;
			rc2.Row[1].shrink = 1;
			rc2[control].fillX = fillX;
			rc2[control].fillY = fillY;
			rc2[control].alignX = alignX;
			rc2[control].alignY = alignY;
			rc2[control].insets = insets;

			Pane p = new Pane(rc2);
			p.add(label);
			p.add(control);
			p.Dock = DockStyle.Fill;

			Dialog<Pane> dialog = new Dialog<Pane>(p, buttons, hideCloseButton, false);
			dialog.ControlBox = controlBox;
			dialog.HideOnClose = false;

			// A non-form parent is resolved to the form that contains it.
			if (parent != null)
				dialog.Owner = parent is Form ? (Form)parent : parent.FindForm();
			if (icon != null)
				dialog.Icon = icon;
			if (buttonText != null)
				dialog.setButtonText(buttonText);
			if (fontSize != null)
				dialog.Font = System.Drawing.SystemFonts.MenuFont.NewSize((float)fontSize, null);

			dialog.TopMost = topMost;		

			dialog.Text = title;
			dialog.Pack();
			dialog.CenterOn(parent);
			// The validator travels in Tag because dialog_ButtonClicked is a static handler and
			// reads it back from there.
			dialog.Tag = callValidateInput;
			// when we have to focus a control, we sometimes get an error invocation target exception follow by argument exception if we do this focus operation syncronously
			// i believe this was because part of the input box initialization depended on this event - specifically the dialog.CenterOn(parent) call above
			control.VisibleChanged += delegate { 
					control.BeginInvoke((Action)delegate { control.Focus(); }); 
				};
			
			if (callValidateInput != null)
				dialog.ButtonClicked += new DialogEvent(dialog_ButtonClicked);

			ToolTips tip = null;
			SleepInfo si = new SleepInfo() { Dialog = dialog, TimeoutMillis = timeoutMillis };

			// A positive timeout adds a countdown label with a tooltip naming the default result;
			// the label is pinned bottom-right when the default is Cancel and bottom-left
			// otherwise, and is re-placed on each resize or visibility change.
			if (timeoutMillis > 0)
			{
				Label2 lb = new Label2(""+(timeoutMillis/1000));
				string msg = defaultResult+" will be chosen in {0} second{1}.";
				tip = new ToolTips();
				tip.SetToolTip(lb, msg);
				EventHandler layout = delegate {
					Size cs = dialog.ClientSize;
					Size csize = lb.Size;
					if (defaultResult == DialogResult.Cancel)
						lb.Location = new MyPoint(cs.Width-csize.Width, cs.Height-csize.Height);
					else
						lb.Location = new MyPoint(0, cs.Height-csize.Height);
				};

				dialog.SizeChanged += layout;
				dialog.VisibleChanged += layout;
				lb.SizeChanged += layout;
				dialog.Controls.Add(lb);
				lb.BringToFront();

				// Counts down in steps of at most one second and posts each label update to the UI
				// thread. Example with 2500 ms: the label starts at 2, then shows 1 (1500 left), 0
				// (500 left) and 0 again, after which the dialog is closed.
				Thread t = new Thread(delegate(object o) {
					SleepInfo si2 = (SleepInfo)o;
					int x = si2.TimeoutMillis;
					int msBetweenCounterUpdates = 1000;
					while (x > 0)
					{
						int sleepWork = Math.Min(msBetweenCounterUpdates, x);
						Thread.Sleep((int)sleepWork);
						x -= sleepWork;

						try
						{
							if (lb.IsDisposed)
								break;
							lb.BeginInvoke((Action)delegate {
								try
								{
									int nSec = x / 1000;
									string s = "" + nSec;
									lb.Text = s;
									tip.SetToolTip(lb, String.Format(msg, s, nSec == 1 ? "" : "s"));
								}
								catch { }
							});
						}
						catch { }
					}
					// After the countdown the close is posted to the dialog's thread and only
					// happens if the dialog is still visible, so a dialog already answered by the
					// user keeps its own result.
					try
					{
						if (!si2.Dialog.IsDisposed)
						{
							si2.Dialog.BeginInvoke((Action)delegate {
								if (si2.Dialog.Visible)
								{
									si2.TimedOut = true;
									try
									{
										si2.Dialog.Close();
									}
									catch { }
								}
							});
						}
					}
					catch { }
				});

				// A background thread does not keep the process alive if the application exits
				// while a countdown is running.
				t.IsBackground = true;
				t.Start(si);
			}

			DialogResult result = dialog.ShowDialog();
			// A close caused by the countdown is reported as defaultResult instead of whatever
			// result the forced Close left.
			if (si.TimedOut)
				result = defaultResult;

			// Taking the control out of the pane before the dialog is disposed lets the caller
			// keep using it, because disposing a container disposes its children.
			if (!disposeControlOnClose)
				p.Controls.Remove(control);

			dialog.Dispose();
			if (tip != null)
				tip.Dispose();
			return result;
		}

		/// <summary>
		/// OK and Yes run the validator against a cleared error provider; any error leaves the
		/// dialog open by returning before Hide. Other buttons hide without validation. Exceptions
		/// from validation are shown in an error box instead of propagating.
		/// </summary>
		static void dialog_ButtonClicked(Form2 dialog, DialogResult r, object src)
		{
			try
			{
				if (r == DialogResult.OK || r == DialogResult.Yes)
				{
					Action<Form, ErrorProvider> callValidateInput = dialog.Tag as Action<Form, ErrorProvider>;
					if (callValidateInput != null)
					{
						Dialog<Pane> d = (Dialog<Pane>)dialog;
						ErrorProvider2 ep = d.ErrorProvider;
						ep.Clear();
						callValidateInput.Invoke(dialog, ep);
						if (ep.HasErrors)
							return;
					}
				}
				dialog.Hide(false);
			}
			catch (Exception ex)
			{				
				MessageBox2.ShowError(dialog, ex);
			}
		}

	}

	/// <summary>
	/// Panel whose padding equals the border width and whose back colour is the border colour, so
	/// the panel shows as a frame around the label that fills its inside.
	/// </summary>
	public class LabelHost : Panel
	{
		private Label lb = null;

		public LabelHost(Label lb, Color? BorderColor = null, int BorderWidth = 1)
		{
			init(lb, BorderColor, BorderWidth);
		}

		public LabelHost(string text = "", Color? BackColor = null, Color? BorderColor = null, int BorderWidth = 1, int LabelPadding = 2)
		{
			lb = new Label2("");
			lb.Text = text;
			lb.Padding = new Padding(LabelPadding);

			if (BackColor != null)
				lb.BackColor = (Color)BackColor;

			init(lb, BorderColor, BorderWidth);
		}

		/// <summary>
		/// Example: a 100x30 host with BorderWidth 1 places the label at (1,1) with size 98x28.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);

			Size size = this.Size;
			Padding padding = this.Padding;
			lb.Bounds = new Rectangle(padding.Left, padding.Top, size.Width-padding.Horizontal, size.Height-padding.Vertical);
		}

		void init(Label lb, Color? BorderColor, int BorderWidth)
		{
			this.lb = lb;

			lb.AutoSize = false;

			if (BorderColor != null)
			{
				this.BackColor = (Color)BorderColor;
			}

			this.Padding = new Padding(BorderWidth);

			Controls.Add(lb);

			lb.FontChanged += new EventHandler(lb_FontChanged);
			lb.TextChanged += new EventHandler(lb_TextChanged);
			lb.PaddingChanged += new EventHandler(lb_PaddingChanged);
			lb.MarginChanged += new EventHandler(lb_MarginChanged);
		}

		private void lb_MarginChanged(object sender, EventArgs e)
		{
			recalcPreferredSize = true;
		}

		private void lb_PaddingChanged(object sender, EventArgs e)
		{
			recalcPreferredSize = true;
		}

		private void lb_TextChanged(object sender, EventArgs e)
		{
			recalcPreferredSize = true;
		}

		private void lb_FontChanged(object sender, EventArgs e)
		{
			recalcPreferredSize = true;
		}

		protected override void OnPaddingChanged(EventArgs e)
		{
			recalcPreferredSize = true;
			base.OnPaddingChanged(e);
		}

		private bool recalcPreferredSize = true;
		private System.Drawing.Size szPreferred = System.Drawing.Size.Empty;

		/// <summary>
		/// Cached result; the flag is raised by changes to the label's text, font, padding or
		/// margin and to this panel's padding. Example: text 40x15, label padding 2 and border 1
		/// give 40+4+2 = 46 by 15+4+2 = 21.
		/// </summary>
		public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
		{
			if (!recalcPreferredSize)
				return szPreferred;
			recalcPreferredSize = false;

			Graphics g = this.CreateGraphics();
			try
			{
				System.Drawing.Size szText = TextRenderer.MeasureText(g, lb.Text, lb.Font);
				int width = szText.Width;
				int height = szText.Height;

				Padding lpad = lb.Padding;
				Padding pad = this.Padding;
				width += lpad.Horizontal + pad.Horizontal;
				height += lpad.Vertical + pad.Vertical;

				szPreferred = new System.Drawing.Size(width, height);
				return szPreferred;
			}
			finally
			{
				if (g != null)
					g.Dispose();
			}
		}

		public Label Label
		{
			get { return lb; }
		}

		/// <summary>
		/// After setting the label text, walks up the parent chain and runs the outermost layout
		/// engine found, so ancestors resize for the new text.
		/// </summary>
		public override string Text 
		{
			get { return lb.Text; }
			set 
			{
				lb.Text = value;

				LayoutEngine le = null;
				Control target = this;
				Control last_e_target = null;
				while (target != null)
				{
					if (target.LayoutEngine != null)
					{
						le = target.LayoutEngine;
						last_e_target = target;
					}
					target = target.Parent;
				}
				if (le != null)
				{
					le.Layout(last_e_target, new LayoutEventArgs(last_e_target, ""));
				}
			}
		}
	}

	/// <summary>
	/// Label with an optional drawn border, a focus rectangle mirroring another control's focus, a
	/// chosen text rendering hint and a cached preferred size.
	/// </summary>
	public class Label2 : Label
	{
		private Control focusCueControl;
		public ButtonBorderStyle BorderStyle2 = ButtonBorderStyle.Solid;
		public Color? BorderColor = null; // set to null for no border (default)
		public TextRenderingHint textRenderingHint = TextRenderingHint.SystemDefault;

		public Label2()
		{
			this.UseMnemonic = false; // changing this to false did something nice with the autosize I observed
			this.DoubleBuffered = true;
			this.AutoSize = true;
			this.Paint += Label2_Paint;
		}

		public Label2(string text)
			: this()
		{
			this.Text = text;
		}

		private void Label2_Paint(object sender, PaintEventArgs e)
		{
			if (sender == this && BorderColor != null)
			{
				ControlPaint.DrawBorder(e.Graphics, DisplayRectangle, (Color)BorderColor, BorderStyle2);
			}
		}

		protected override void OnTextChanged(EventArgs e)
		{
			recalcPreferredSize = true;
			base.OnTextChanged(e);
		}

		protected override void OnAutoSizeChanged(EventArgs e)
		{
			recalcPreferredSize = true;
			base.OnAutoSizeChanged(e);
		}

		protected override void OnMarginChanged(EventArgs e)
		{
			recalcPreferredSize = true;
			base.OnMarginChanged(e);
		}

		protected override void OnPaddingChanged(EventArgs e)
		{
			recalcPreferredSize = true;
			base.OnPaddingChanged(e);
		}

		protected override void OnFontChanged(EventArgs e)
		{
			recalcPreferredSize = true;
			base.OnFontChanged(e);
		}

		private bool recalcPreferredSize = true;
		private System.Drawing.Size szPreferred = System.Drawing.Size.Empty;

		/// <summary>
		/// The image is part of the preferred size, so the cached size is recalculated.
		/// </summary>
		public new Image Image
		{
			get { return base.Image; }
			set
			{
				recalcPreferredSize = true;
				base.Image = value;
			}
		}

		/// <summary>
		/// Cached like LabelHost's; an image widens the size by its width and takes the larger
		/// height. Example: base 50x15 and a 16x16 image give 66x16.
		/// </summary>
		public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
		{
			if (!recalcPreferredSize)
				return szPreferred;
			recalcPreferredSize = false;

			System.Drawing.Size sz = base.GetPreferredSize(proposedSize);

			Image image = this.Image;
			if (image != null)
			{
				sz.Width += image.Width;
				sz.Height = Math.Max(sz.Height, image.Height);
			}

			szPreferred = sz;

			return sz;
		}

		public Control FocusCueControl
		{
			get
			{
				return focusCueControl;
			}
			// Handlers are detached from the previous control before attaching to the new one, so
			// focus changes on it no longer repaint this label.
			set
			{
				if (focusCueControl != null)
				{
					focusCueControl.GotFocus -= new EventHandler(value_GotFocus);
					focusCueControl.LostFocus -= new EventHandler(value_LostFocus);
				}

				focusCueControl = value;

				if (value != null)
				{
					value.GotFocus += new EventHandler(value_GotFocus);
					value.LostFocus += new EventHandler(value_LostFocus);
				}
			}
		}

		private void value_LostFocus(object sender, EventArgs e)
		{
			this.Invalidate();
		}

		private void value_GotFocus(object sender, EventArgs e)
		{
			this.Invalidate();
		}

		/// <summary>
		/// The rendering hint has to be set before base.OnPaint draws the text; the focus rectangle
		/// is drawn afterwards so it sits on top.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.TextRenderingHint = textRenderingHint;
			base.OnPaint(e);

			Control c = focusCueControl;
			if (c != null && c.Focused)
				ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
		}
	}
	
	/// <summary>
	/// Values are kept and printed in top, left, bottom, right order; Insets(5) prints "{5, 5, 5,
	/// 5}".
	/// </summary>
	public class Insets
	{
		public int top = 0;
		public int left = 0;
		public int bottom = 0;
		public int right = 0;
		public Insets(int all) : this(all, all, all, all) {}

		public Insets(int t, int l, int b, int r)
		{
			top = t;
			left = l;
			bottom = b;
			right = r;
		}

		public override string ToString()
		{
			return "{"+top+", "+left+", "+bottom+", "+right+"}";
		}
	}

	/** RCLayout cover. */
	public class RCCover
	{
		/// <summary>
		/// The two-argument constructors leave x and y at -1; w and h are raised to at least 1.
		/// </summary>
		public int x = -1;
		public int y = -1;
		public int w = 1;
		public int h = 1;
		public double[] wd = null;
		public double[] hd = null;
		
		public RCCover(int x, int y, int w, int h)
		{
			this.x = x;
			this.y = y;
			this.w = Math.Max(w,1);
			this.h = Math.Max(h,1);
		}

		public RCCover(int x, int y, int w, int h, double[] wd, double[] hd) : this(x,y,w,h)
		{
			// The weight arrays, when given, must have one entry per covered column or row,
			// compared with the w and h arguments.
			if (wd != null && wd.Length != w) throw new ArgumentException("wd array length must equal w");
			if (hd != null && hd.Length != h) throw new ArgumentException("hd array length must equal h");
			this.wd = wd;
			this.hd = hd;
		}

		public RCCover(int w, int h) : this(-1,-1,w,h) {}
		public RCCover(int w, int h, double[] wd, double[] hd) : this(-1,-1,w,h,wd,hd) {}
	}
}
