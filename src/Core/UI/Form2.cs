using Quarelix.Core.Utils;
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Linq;
using System.Collections.Generic;


namespace Quarelix.Core.UI
{
	/// <summary>
	/// Base form that hides instead of closing, resizes fonts in batches off Ctrl+wheel, and
	/// re-centers when the owner moves to another screen.
	/// </summary>
	public class Form2 : Form
	{
		/// <summary>
		/// Null means the matching Global static decides; a value here overrides it for this form
		/// only.
		/// </summary>
		public virtual bool? ConfirmEdits { get; set; }
		public virtual bool? ConfirmCloseDialogs { get; set; }
		public virtual bool? CascadingHide { get; set; }
		public virtual bool IsSaveRequired { get { return false; } }
		private Control _ContentPane = null;
		public bool HideOnClose = false;
		public bool PackOnFirstShow = true;
		public bool CenterOnFirstShow = true;
		protected object src = null;
		protected bool isAdjusting = false;

		public Form2()
		{
			callApplyFont = new WaitCallback(ApplyFont);
		}

		private const int WM_SYSCOMMAND = 0x0112;
		private const int SC_MINIMIZE = 0xF020;
		private const int SC_RESTORE = 0xF120;

		[DllImport("user32.dll", EntryPoint="SendMessage", SetLastError=true)]
		private static extern Int32 SendMessage(IntPtr hWnd, UInt32 Msg, Int32 wParam, Int32 lParam);
		private DateTime LastHelpEvent = DateTime.MinValue;
		public object Source { get { return src; } }
		public static bool GlobalConfirmCloseDialogs = true;
		public static bool GlobalCascadingHide = true;
		public static bool GlobalConfirmEdits = true;

		/// <summary>
		/// Setting an owner also copies its icon and font, so an owned dialog matches its owner;
		/// clearing it falls back to the default font.
		/// </summary>
		public virtual new Form Owner
		{
			get { return base.Owner; }
			set
			{
				Icon = value == null ? null : value.Icon;
				base.Font = value == null ? Control.DefaultFont : value.Font;
				if (MainMenuStrip != null) MainMenuStrip.Font = base.Font;
				// Font and icon are copied before the owner is assigned.
				base.Owner = value;
			}
		}

		private Screen OwnerScreen
		{
			get
			{
				Form o = Owner;
				if (o == null || o.IsDisposed) return null;
				Screen s = Screen.FromRectangle(o.Bounds);
				return s;
			}
		}

		/// <summary>
		/// Help requests within one second of the last are dropped, so the deactivate and
		/// reactivate caused by opening help cannot start a loop.
		/// </summary>
		protected override void OnHelpRequested(HelpEventArgs hevent)
		{
			// It's possible to trigger this event many times in a row on the same components.
			// The first one opens the browser, which causes the parent form to deactivate and so the help event is generated again.
			// This eventually causes a loop of many open browser windows.
			// Fix: Remember the last help event fire time, and prevent one from firing in close proximity.
			if ((DateTime.Now - LastHelpEvent).TotalSeconds < 1) { Debug.WriteLine("on help requested, too soon " + DateTime.Now.ToString("HH:mm:ss.fff")); return; }
			LastHelpEvent = DateTime.Now;
			Debug.WriteLine("on help requested  " + DateTime.Now.ToString("HH:mm:ss.fff"));

			// An already handled event stops here, and marking it handled keeps a parent from also
			// showing help.
			if (hevent != null)
			{
				if (hevent.Handled) return;
				hevent.Handled = true;
			}

			// must defer help request as long as possible, to give menu time to close which generates help request event before we get the chance to trigger the event
			// failure to do so will result in Help UI "flashing", open closed open closed.
			BeginInvoke(new Action(() =>
			{
				try
				{
					Debug.WriteLine("actually show help: " + DateTime.Now.ToString("HH:mm:ss.fff"));
					// Help is shown for the active control of the active form at the moment the
					// deferred call runs, not at the moment of the key press.
					Control c = ControlEx.FindActiveControl(Form.ActiveForm) ?? this;
					c.ShowHelp();
				}
				catch (Exception e)
				{
					MessageBox2.ShowError(this, e, "Help Error");
				}
			}));
		}

		/// <summary>
		/// Setting a pane removes every other child control, including menus and toolbars, and
		/// docks the new pane to fill the form. Null leaves the form empty.
		/// </summary>
		public virtual Control ContentPane
		{
			get { return _ContentPane; }
			set
			{
				_ContentPane = value;
				Controls.Clear();
				if (value != null)
				{
					value.Dock = DockStyle.Fill;
					Controls.Add(value);
				}
			}
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Ctrl+Shift+Space resets the font to the system default size.
			if (keyData == (Keys.Shift | Keys.Control | Keys.Space))
			{
				Font = Font.NewSize(SystemFonts.DefaultFont.Size);
				return true;
			}
			else return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Only the Ctrl key alone counts; Ctrl+Shift and other combinations still scroll
			// normally.
			if (e is HandledMouseEventArgs && ModifierKeys == Keys.Control)
			{
				lastFontEvent = DateTime.Now;
				((HandledMouseEventArgs)e).Handled = true;
				// One notch is 120, so a delta of -240 gives -2 points. Notches add up in
				// pendingFontDelta until the batch is applied.
				int steps = e.Delta / 120;
				pendingFontDelta += steps;
				// A worker thread is already waiting, and it will pick up the added delta.
				if (isFontPending) return;
				// If we don't call later, rapid-fire mouse wheel events can cause the form to crash.
				// the crash seems to be a side-effect of not giving anything else on the form a chance to repaint.
				isFontPending = true;
				ThreadPool.QueueUserWorkItem(callApplyFont, this);
			}

			base.OnMouseWheel(e);
		}

		private DateTime lastFontEvent;
		private WaitCallback callApplyFont;

		/// <summary>
		/// Before the handle exists the font is set directly; after that it goes through the same
		/// debounced path as the mouse wheel.
		/// </summary>
		public override Font Font
		{
			get { return base.Font; }
			set
			{
				if (!IsHandleCreated) base.Font = value;
				else
				{
					lastFontEvent = DateTime.Now;
					// An explicit font replaces any wheel delta that is still pending; UpdateFont
					// uses the font and ignores the delta.
					pendingFont = value;
					if (isFontPending) return;
					// If we don't call later, rapid-fire mouse wheel events can cause the form to crash.
					// the crash seems to be a side-effect of not giving anything else on the form a chance to repaint.
					isFontPending = true;
					ThreadPool.QueueUserWorkItem(callApplyFont, this);
				}
			}
		}

		public static bool IsFontChanging { get; private set; }

		/// <summary>
		/// Runs on a pool thread. It waits until no font event has come for 75 ms, then hands the
		/// work to the UI thread.
		/// </summary>
		private void ApplyFont(object o)
		{
			while (true)
			{
				Thread.Sleep(75); // give a chance for any more font change events to stack up, in which case we won't iterate across the whole visual tree for each one
				if ((DateTime.Now - lastFontEvent).TotalMilliseconds > 75) { break; }
				// else keep loop going
			}

			// must do actual work on the main thread. A form closed during the wait has no handle
			// left, and no font to update.
			try
			{
				BeginInvoke(new Action(() =>
				{
					// Stays true during the whole tree update, so handlers can ignore font changes
					// the resize itself causes.
					IsFontChanging = true;
					UpdateFont();
					IsFontChanging = false;
				}));
			}
			catch (InvalidOperationException) { }
		}

		/// <summary>
		/// The size never goes below 6 and keeps its fraction, so 11.5 with -7 notches gives 6.5,
		/// not 6.
		/// </summary>
		private void UpdateFont()
		{
			float delta = pendingFontDelta;
			float desiredSize = pendingFont != null ? pendingFont.Size : Font.Size + delta;
			if (desiredSize < 6) // impose a font size min
			{
				desiredSize = 6 + (desiredSize % 1);
				delta = desiredSize - Font.Size;
			}
			float actualDelta = pendingFont != null ? desiredSize - Font.Size : delta;
			// may adjust delta
			if (actualDelta == 0 && pendingFont == null)
			{
				pendingFontDelta = 0;
				isFontPending = false;
			}
			else
			{
				Font newFont = pendingFont ?? Font.NewSize(desiredSize);
				UpdateFont(this, newFont, actualDelta, true);
			}
		}

		/// <summary>
		/// First pass records the original fonts and finds grids. Filters are cleared, the fonts
		/// are applied, then filters and selections are put back, all with layout and redraw off.
		/// </summary>
		private void UpdateFont(Control topControl, Font newFont, float delta, bool aggregate)
		{
			List<Control> list = new List<Control>();
			GetAllControls(topControl, list);

			// Stop visual updates
			foreach (Control i in list) { Control c = i; c.SuspendLayout(); }
			uint WM_SETREDRAW = 11;
			// WM_SETREDRAW off stops repaints until the finally block turns it back on, even if
			// something throws.
			SendMessage(Handle, WM_SETREDRAW, 0, 0);
			try
			{
				List<DataGridView> dgvList = new List<DataGridView>();
				Hashtable htFontOrig = new Hashtable();
				updateChildFonts(topControl, delta, false, dgvList, htFontOrig);
				// When using Row Filters, the updateChildFonts call above will often make the view fail to refresh (until an external repaint/invalidate, for example after dismissing a MessageBox).
				// Ideally you should have a layout in which changing the Font of my DataGridViews is possible.
				// To work around this, I detach the RowFilter early, and re-attach it after .
				List<string> origDgvRowFilterList = null;
				List<DgvSelection> origDgvSelectionList = null;
				if (dgvList.Count > 0)
				{
					origDgvRowFilterList = new List<string>();
					origDgvSelectionList = new List<DgvSelection>();
				}
				foreach (DataGridView dgv in dgvList)
				{
					object ds = dgv.DataSource;
					string origRowFilter = null;
					DgvSelection origSel = null;
					if (ds is System.Data.DataTable)
					{
						System.Data.DataTable dt = (System.Data.DataTable)ds;
						origRowFilter = dt.DefaultView.RowFilter;
						origSel = new DgvSelection(dgv);
						// The filter "1=0" hides all rows while fonts change, which avoids the
						// refresh failure described above. The selection is saved first because
						// emptying the view loses it.
						dt.DefaultView.RowFilter = "1=0";
					}
					// Both lists stay index-aligned with dgvList; a null entry marks a grid that
					// was not bound to a DataTable and is skipped when restoring.
					origDgvRowFilterList.Add(origRowFilter);
					origDgvSelectionList.Add(origSel);
				}

				updateChildFonts(topControl, delta, true, null, htFontOrig);

				// The form's own font is set after the children, so the children's sizes are based
				// on their original fonts.
				base.Font = newFont;

				for(int i=0; i<dgvList.Count; i++)
				{
					DataGridView dgv = dgvList[i];
					string origRowFilter = origDgvRowFilterList[i];
					DgvSelection origSel = origDgvSelectionList[i];
					if(origRowFilter != null)
					{
						((System.Data.DataTable)dgv.DataSource).DefaultView.RowFilter = origRowFilter;
						origSel.RestoreSelection();
					}
				}
				foreach (Control i in list) { Control c = i; c.ResumeLayout(false); }
				PerformLayouts(topControl);
			}
			finally
			{
				// Enable redrawing
				SendMessage(Handle, WM_SETREDRAW, 1, 0);
			}
			topControl.Invalidate(true);
			isFontPending = false;
			pendingFontDelta = 0;
			pendingFont = null;
		}

		/// <summary>
		/// Stores selection as row and column indexes. These are only valid if the row order is the
		/// same after the filter is restored.
		/// </summary>
		private class DgvSelection
		{
			private DataGridView dgv;
			private List<Point> cells = new List<Point>();
			private List<int> rows = new List<int>();
			private List<int> cols = new List<int>();
			private Point? currentCell = null;
			public DgvSelection(DataGridView dgv)
			{
				this.dgv = dgv;
				foreach(DataGridViewCell i in dgv.SelectedCells)
				{
					cells.Add(new Point(i.ColumnIndex, i.RowIndex));
				}
				foreach (DataGridViewRow i in dgv.SelectedRows)
				{
					rows.Add(i.Index);
				}
				foreach (DataGridViewColumn i in dgv.SelectedColumns)
				{
					cols.Add(i.Index);
				}
				if (dgv.CurrentCell != null) currentCell = dgv.CurrentCellAddress;
			}

			public void RestoreSelection()
			{
				// select cell first, since setting the current cell resets the selection to it
				if (currentCell != null) dgv.CurrentCell = dgv.Rows[currentCell.Value.Y].Cells[currentCell.Value.X];

				// select cells
				foreach (Point p in cells) dgv.Rows[p.Y].Cells[p.X].Selected = true;

				// select rows
				foreach (int i in rows) dgv.Rows[i].Selected = true;

				// select cols
				foreach (int i in cols) dgv.Columns[i].Selected = true;
			}
		}

		private static void GetAllControls(Control p, List<Control> list)
		{
			list.Add(p);
			foreach (Control c in p.Controls)
			{
				GetAllControls(c, list);
			}
		}

		/// <summary>
		/// When applyFont is false it only records the original fonts and collects grids. When true
		/// it resizes only controls whose font still equals the recorded one and differs from the
		/// parent's, since the others follow their parent by inheritance.
		/// </summary>
		private static void updateChildFonts(Control p, float delta, bool applyFont, List<DataGridView> dgvList, Hashtable htFontOrig)
		{
			// special handling for ToolStrip - it's not a visual control, it doesn't have a Controls collection. So we need to do something special.
			if (p is ToolStrip)
			{
				updateChildFonts(p.Font, ((ToolStrip)p).Items, delta, applyFont, dgvList, htFontOrig);
			}
			else
			{
				foreach (Control c in p.Controls)
				{
					if (!applyFont)
					{
						htFontOrig[c] = c.Font;
						if (c is DataGridView) dgvList.Add((DataGridView)c);
					}

					// TabPage children are always checked, even when their font matches the page.
					if (applyFont && (c.Font != p.Font || c.Parent is TabPage))
					{
						Font origFont = (Font)htFontOrig[c];

						// Update only controls that still have the same font as they did when the Form was constructed
						if (c.Font == origFont)
						{
							float size = c.Font.Size;
							float newSize = size + delta;
							if (newSize < 6)
							{
								// Font min size is 6. But let's make sure each successive font size is different from the last
								newSize = 6 + (newSize % 1);
							}
							c.Font = c.Font.NewSize(newSize);
						}
					}
					updateChildFonts(c, delta, applyFont, dgvList, htFontOrig);
				}
			}
		}

		/// <summary>
		/// ToolStrip items have no Controls collection, so the tree is walked through Items and
		/// each drop-down's Items.
		/// </summary>
		private static void updateChildFonts(Font parentFont, ToolStripItemCollection items, float delta, bool applyFont, List<DataGridView> dgvList, Hashtable htFontOrig)
		{
			foreach (ToolStripItem c in items)
			{
				if (!applyFont)
				{
					htFontOrig[c] = c.Font;
				}

				if (applyFont && c.Font != parentFont)
				{
					Font origFont = (Font)htFontOrig[c];

					// Update only controls that still have the same font as they did when the Form was constructed
					if (c.Font == origFont)
					{
						float size = c.Font.Size;
						float newSize = size + delta;
						if (newSize < 6)
						{
							// Font min size is 6. But let's make sure each successive font size is different from the last
							newSize = 6 + (newSize % 1);
						}
						c.Font = c.Font.NewSize(newSize);
					}
				}

				if (c is ToolStripDropDownItem)
				{
					ToolStripDropDown dd = ((ToolStripDropDownItem)c).DropDown;
					updateChildFonts(c.Font, dd.Items, delta, applyFont, dgvList, htFontOrig);
				}
			}
		}

		private static void PerformLayouts(Control p)
		{
			if (p is Panel2) ((Panel2)p).PerformLayout(); else p.PerformLayout();
			foreach (Control c in p.Controls)
			{
				// Only the selected tab is laid out; hidden tabs lay themselves out when shown.
				if (c is TabControl)
				{
					TabPage tp = ((TabControl)c).SelectedTab;
					if (tp != null) PerformLayouts(tp);
				}
				else if (NeedsLayout(c)) PerformLayouts(c);
			}
		}

		/// <summary>
		/// Text boxes and NumericUpDown are skipped because a forced layout cuts off the bottom of
		/// their text. Controls with no children are leaf controls and need no layout pass.
		/// </summary>
		private static bool NeedsLayout(Control c)
		{
			if (c is TextBoxBase) return false; // These controls seem to really have trouble with PerformLayout, most noticable with some characters being cut off at the bottom
			// these also seemed sensitive to formatting issue
			if (c is NumericUpDown) return false;
			return c.Controls.Count > 0;
		}

		private int pendingFontDelta = 0;
		private Font pendingFont = null;
		private bool isFontPending = false;

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.Cancel) return;

			base.OnFormClosing(e);

			// Only user closes or closes with no reason become a hide; shutdown, owner closing and
			// Application.Exit still dispose the form.
			if (HideOnClose && (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None))
			{
				Hide();
				e.Cancel = true;
				//  assume this didn't come from outside our code (if it did, then the outside code must be aiming to dispose, surely)
				//  it's important to cancel a user-initiated (the app cant of it's own volition close itself, otherwise how else are we going to call DoExit?) 
				//  close event to allow the form to be hidden instead
			}
		}

		public static bool IsHardClose(CloseReason r)
		{
			if (r == CloseReason.ApplicationExitCall) return true;
			else if (r == CloseReason.TaskManagerClosing) return true;
			else if (r == CloseReason.WindowsShutDown) return true;
			else if (r == CloseReason.FormOwnerClosing) return true;
			else return false;
		}

		public virtual void Pack(int extraWidth = 0, int extraHeight = 0)
		{
			FormEx.Pack(this, extraWidth, extraHeight);
		}

		public virtual void CenterOn(Control host)
		{
			FormEx.CenterOn(this, host);
		}

		public virtual void CenterOn(Screen s)
		{
			FormEx.CenterOn(this, s);
		}

		private void _Activate()
		{
			if (WindowState == FormWindowState.Minimized)
			{
				WindowState = FormWindowState.Normal;
				Activate();
			}
		}

		/// <summary>
		/// Does nothing while isAdjusting is true.
		/// </summary>
		public virtual new void Hide()
		{
			if (isAdjusting) return;
			Hide(true);
		}

		public virtual void Hide(bool promptSave)
		{
			bool cascading = CascadingHide ?? GlobalCascadingHide;
			Hide(cascading, promptSave);
		}

		private bool firstShow = true;
		private Screen oldScreen = null;

		public virtual void Hide(bool cascading, bool promptSave)
		{
			Hide2(cascading, promptSave);
		}

		/// <summary>
		/// Walks the owned-form tree from this form down, then hides in reverse order, so the
		/// deepest owned forms are prompted and hidden first. Cancelling a prompt stops the walk
		/// and leaves this form and the remaining ancestors visible.
		/// </summary>
		private void Hide2(bool cascading, bool promptSave)
		{
			List<Form> fList = new List<Form>();

			if (cascading)
			{
				Stack s = new Stack();
				s.Push(this);
				while (s.Count > 0)
				{
					Form f = (Form)s.Pop();
					// Minimized forms are included, because Visible alone would miss a window that
					// is shown but minimized.
					if (!f.IsDisposed && (f.Visible || f.WindowState == FormWindowState.Minimized))
					{
						f.BringToFront2();
						fList.Add(f);
					}
					foreach (Form i in f.OwnedForms) s.Push(i);
				}
			}
			else fList.Add(this);

			for (int i = fList.Count - 1; i >= 0; i--)
			{
				Form f = fList[i];
				if (promptSave)
				{
					bool continueClose = ShowConfirmClosePrompt(f);
					if (!continueClose) return; // Cancel the close
				}
				f.Hide();
			}
		}

		public static bool ShowConfirmClosePrompt(Form f, string question = "Close dialog?")
		{
			// Only visible Form2 instances that have unsaved changes and have confirming enabled
			// are asked. Everything else counts as confirmed.
			if (!f.Visible || !(f is Form2)) return true;
			Form2 cast = (Form2)f;
			bool confirm = cast.ConfirmCloseDialogs ?? GlobalConfirmCloseDialogs;
			if (!confirm) return true;
			if (!cast.IsSaveRequired) return true;

			f.BringToFront2();
			string title = Application.ProductName + " - Discard Changes?";
			string msg0 = "Any changes to '{0}' will be lost.\n\n" + question;
			string msg = string.Format(msg0, f.Text);
			// The default button is Cancel, so pressing Enter keeps the changes.
			DialogResult r = MessageBox2.Show(f, msg, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
			return r == DialogResult.OK;
		}

		public virtual new void Show()
		{
			_Activate();
			Show((Size?)null);
			this.Focus();
		}

		public void Show(Size? size)
		{
			Show(null, size);
		}

		public void Show(object src)
		{
			Show(src, null);
		}

		/// <summary>
		/// On first show the form is sized, or packed with room for a scrollbar, and then centered
		/// on its owner. Later shows only re-center if the owner moved to another monitor while
		/// this form was hidden.
		/// </summary>
		public void Show(object src, Size? size)
		{
			if (firstShow)
			{
				firstShow = false;

				if (size != null) Size = size.Value;
				else if (PackOnFirstShow)
				{
					Pack(SystemInformation.VerticalScrollBarWidth, 0);
				}

				Control host = Owner;
				CenterOn(host);
			}
			else
			{
				Screen s = OwnerScreen;
				if (oldScreen != null && s != null && oldScreen.DeviceName != s.DeviceName)
				{
					CenterOn(Owner);
				}
			}
			_Activate();
			this.src = src;
			base.Show();
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);

			if (!Visible)
			{
				ActivateOwnerForm();
				// The owner's screen is saved on hide, so the next Show can see whether the owner
				// changed monitors.
				oldScreen = OwnerScreen;
			}
		}

		public virtual void ActivateOwnerForm()
		{
			// Goes up the owner chain and activates the first visible ancestor, so focus does not
			// jump to an unrelated window.
			for (Form f = Owner; f != null; f = f.Owner)
			{
				if (f.Visible)
				{
					f.Activate();
					return;
				}
			}
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				case WM_SYSCOMMAND:
				{
					int command = m.WParam.ToInt32();
					// WINDOW RESTORE CODE
					if (command == SC_RESTORE)
					{
						// pick up, move to 2nd monitor, minimize, restore. Result: title bar off screen.
						Rectangle rb = RestoreBounds;
						// A restore that would leave less than 60% of the window visible is
						// clamped to the working area of the screen it overlaps most, and centered
						// there.
						if (!rb.IsOnScreen(.6))
						{
							Screen s = rb.MostOverlap();

							// max size is size of target screen
							Rectangle wa = s.WorkingArea;
							if (rb.Width > wa.Width) rb.Width = wa.Width;
							if (rb.Height > wa.Height) rb.Height = wa.Height;
							Size = rb.Size;
							CenterOn(s);
						}
					}
					break;
				}
			} // switch

			base.WndProc(ref m);
		}

		public static void GetControlBoxSize(IntPtr hwnd)
		{
			Graphics g = Graphics.FromHwnd(IntPtr.Zero);

			VisualStyleRenderer r = null;
			r = new VisualStyleRenderer(VisualStyleElement.Window.CloseButton.Normal);
			Rectangle backBounds = r.GetBackgroundExtent(g, new Rectangle());
			Size trueSize = r.GetPartSize(g, ThemeSizeType.True);
			Size capButtonSize = SystemInformation.CaptionButtonSize;

			Debug.WriteLine("close button: background bounds " + backBounds.ToString() + ", true size " + trueSize.ToString() + ", cap button size " + capButtonSize.ToString());
			g.Dispose();
		}
	} // class
} // namespace
