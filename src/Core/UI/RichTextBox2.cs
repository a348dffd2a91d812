/*
 * A RichTextBox subclass with its own context menu (edit, word-wrap, find and open-path commands),
 * a Ctrl+F find panel docked inside the box, placeholder text painted while the box is empty, and
 * a preferred size measured from a template string. A right mouse-button press refreshes the menu
 * items' enabled and visible states, and mi_Click dispatches whichever item is clicked. WndProc,
 * OnMouseLeave and OnKeyDown share the AllowSetCursor flag. Once one WM_SETCURSOR has passed,
 * later ones are swallowed until the mouse leaves or a key is pressed. The box owns the menu and
 * disposes it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Quarelix.Core.Utils;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Quarelix.Core.UI
{
	public class RichTextBox2 : RichTextBox
	{
		private const int WM_SETCURSOR = 0x20;
		private const int WM_PAINT = 0xF;
		private const int SB_VERT = 1;
		private const int WM_VSCROLL = 0x0115;
		private const int SB_THUMBPOSITION = 0x0004;
		private const int SB_BOTTOM = 0x0007;

		/// <summary>
		/// When false, GetPreferredSize returns the proposed size unchanged instead of measuring
		/// preferredTextTemplate.
		/// </summary>
		public bool calculatePreferredSize = true;

		private string _preferredTextTemplate = "";

		/// <summary>
		/// Created on the first ShowFindTextPanel call and reused after that; once it exists,
		/// ProcessCmdKey gives it a chance at keys not handled earlier.
		/// </summary>
		private FindTextPanel panelFindText = null;

		private TextContextMenuStrip menu = new TextContextMenuStrip ();

		private bool allowFind = true;

		/// <summary>
		/// Cleared by WndProc after one WM_SETCURSOR is passed to the base, and set again by
		/// OnMouseLeave and OnKeyDown.
		/// </summary>
		private bool AllowSetCursor = true;


		[DllImport("user32.dll")]
		private static extern int SendMessage(IntPtr hWnd, int Msg,int wParam, int lParam);

		[DllImport("user32.dll")]
		private static extern int PostMessage(IntPtr hWnd, int Msg,int wParam, int lParam);

		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern int GetScrollPos(IntPtr hWnd,int nBar) ;

		[DllImport("user32.dll")]
		private static extern int SetScrollPos(IntPtr hWnd,int nBar,int nPos,bool bRedraw);

		public event EventHandler WordWrapChanged;

		/// <summary>
		/// The template is assigned before ScrollBars, so the Both setting a multiline template
		/// applies is replaced by ForcedVertical here.
		/// </summary>
		public RichTextBox2(string text = "", string preferredTextTemplate = "")
		{
			this.Text = text;
			this.preferredTextTemplate = preferredTextTemplate;
			this.DetectUrls = false;
			this.BorderStyle = BorderStyle.FixedSingle;
			this.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
			this.SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
			this.HideSelection = false;
			menu.ItemClicked += mi_Click;
			ContextMenuStrip = menu;
			menu.Closed += menu_Closed;
			this.PlaceholderTextLocation = TextFormatFlags.Default;
			this.PlaceholderTextColor = Color.DarkGray;
		}

		/// <summary>
		/// The value is also passed to the menu, which adds or removes its Find item, and it gates
		/// Ctrl+F in ProcessCmdKey.
		/// </summary>
		public bool AllowFind {
			get {
				return this.allowFind;
			}
			set {
				this.allowFind = value;
				if (menu != null)
					menu.AllowFind = value;
			}
		}

		private void menu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			// Re-enables Delete after the menu closes, undoing the disable OnMouseDown applies
			// when nothing editable is selected.
			menu.miDelete.Enabled = true;
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			AllowSetCursor = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			AllowSetCursor = true;
		}

		protected override bool ProcessCmdKey(ref Message m, Keys keyData)
		{
			// With AcceptsTab the box keeps Tab keys, so Shift+Tab is turned into a backward focus
			// move; with no parent form it falls through to the base.
			if (this.AcceptsTab && keyData == (Keys.Tab | Keys.Shift)) {
				Form form = this.FindForm();
				if (form != null) {
					form.SelectNextControl(this, false, true, true, true);
					return true;
				}
			} else if (this.AllowFind && keyData == (Keys.F | Keys.Control)) {
				this.ShowFindTextPanel();
				return true;
			} else if (panelFindText != null) {
				bool b = panelFindText.ProcessCmdKey(keyData);
				if (b)
					return b;
			}
			return base.ProcessCmdKey(ref m, keyData);
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			menu.SuspendLayout();
			menu.Font = this.Font;
			menu.ResumeLayout(true);
		}

		public string PlaceholderText { get; set; }

		public TextFormatFlags PlaceholderTextLocation { get; set; }

		public Color PlaceholderTextColor { get; set; }

		protected override void WndProc(ref Message m)
		{
			// For this handle, the first WM_SETCURSOR goes to the base and clears the flag. Later
			// ones get a result of 1, telling Windows it was handled, and skip the base until the
			// flag is reset.
			if (m.Msg == WM_SETCURSOR) {
				if (m.HWnd == this.Handle) {
					if (AllowSetCursor) {
						AllowSetCursor = false;
					} else {
						m.Result = new IntPtr(1);
						return;
					}
				}
			}
			base.WndProc(ref m);
			// Drawn after the base paint so the placeholder sits on top of the empty box's painted
			// background.
			if (m.Msg == WM_PAINT && DrawPlaceholderText) {
				using (Graphics g = Graphics.FromHwnd(m.HWnd)) {
					TextRenderer.DrawText(g, PlaceholderText, this.Font, 
					                      this.ClientRectangle, PlaceholderTextColor, Color.Empty, PlaceholderTextLocation);
				}
			}
		}

		private bool DrawPlaceholderText {
			get {
				// Reads the overridden Text, so a multiline box holding only whitespace counts as
				// empty and shows the placeholder.
				return this.Text.Length == 0 && !string.IsNullOrEmpty (this.PlaceholderText);
			}
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			// Repaints so the placeholder appears as soon as the text becomes empty.
			if (DrawPlaceholderText)
				this.Invalidate();
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// The IsHandleCreated check avoids creating the handle just to read Handle; the posted
			// WM_PAINT redraws the placeholder at the new size.
			if (DrawPlaceholderText && this.IsHandleCreated) {
				PostMessage(this.Handle, RichTextBox2.WM_PAINT, 0, 0);
			}
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			
			// This makes the RichTextBox report a min and max size.
			// This also causes the text to not be cut off at the bottom when used inside a ToolStrip
			if (!this.AutoWordSelection) {
				AutoWordSelection = true;
				AutoWordSelection = false;
			}
		}
		
		/// <summary>
		/// Any exception from an item's action, such as starting a missing path, is shown by
		/// MessageBox2.ShowError instead of propagating.
		/// </summary>
		void mi_Click(object sender, ToolStripItemClickedEventArgs e)
		{
			try {
				ToolStripItem mi = e.ClickedItem;

				if (mi == menu.miUndo)
					this.Undo();
				else if (mi == menu.miRedo)
					this.Redo();
				else if (mi == menu.miCut)
					this.Cut();
				else if (mi == menu.miCopy)
					this.Copy();
				else if (mi == menu.miPaste)
					base.Paste();
				else if (mi == menu.miDelete) {
					// With no selection, Delete selects the one character after the caret; at the
					// end of the text nothing is selected and assigning "" changes nothing.
					if (this.SelectionLength == 0 && this.SelectionStart < this.TextLength)
						this.SelectionLength = 1;
					this.SelectedText = "";
				} else if (mi == menu.miSelectAll || mi == menu.miSelectAllAndCopy) {
					this.SelectAll();
					if (mi == menu.miSelectAllAndCopy)
						this.Copy();
				} else if (mi == menu.miWordWrap) {
					// Unwrapped lines can run past the right edge, so wrap off gets both scroll
					// bars and wrap on gets only the vertical one.
					this.WordWrap = !this.WordWrap;
					if (this.WordWrap)
						this.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
					else
						this.ScrollBars = RichTextBoxScrollBars.Both;
					if (this.WordWrapChanged != null)
						this.WordWrapChanged(this, EventArgs.Empty);
				} else if (mi == menu.miOpenFolder) {
					// A file path opens Explorer with /select so the file is highlighted in its
					// folder; for example "C:\a\b.txt" becomes /select,"C:\a\b.txt". Any other
					// text is passed to Explorer as the folder to open.
					string s = this.SelectedText.Trim();
					if (File.Exists(s)) {
						using (Process p = Process.Start("explorer.exe", string.Format("/select,\"{0}\"", s))) {
						}
					} else {
						using (Process p = Process.Start("explorer.exe", s)) {
						}
					}
				} else if (mi == menu.miOpenFile) {
					using (Process p = Process.Start(this.SelectedText.Trim())) {
					}
				} else if (mi == menu.miFind) {
					ShowFindTextPanel();
				}
			} catch (Exception ex) {
				MessageBox2.ShowError(this, ex);
			}
		}

		/// <summary>
		/// Adds the panel back to Controls whenever it has no parent, then focuses its search box.
		/// </summary>
		public void ShowFindTextPanel()
		{
			if (panelFindText == null) {
				panelFindText = new FindTextPanel(this, FindTextPanelEscapeButtonOption.Hide);
				panelFindText.Dock = DockStyle.Right;
				panelFindText.AllowResizeRight = false; // the resize handle does not work right.
				panelFindText.ContentControl = this;
			}
			if (panelFindText.Parent == null) {
				this.Controls.Add(panelFindText);
			}
			panelFindText.FindTextBox.Focus();
		}

		/// <summary>
		/// Appends the text plus a newline. With autoscroll it jumps to the bottom; otherwise it
		/// restores the vertical position read beforehand. The position goes in the high word of
		/// wParam, so position 5 sends 0x50004.
		/// </summary>
		private static void AppendText(TextBoxBase textbox, string text, bool autoscroll)
		{
			int scroll_pos = GetScrollPos(textbox.Handle, SB_VERT);

			textbox.AppendText(text + Environment.NewLine);

			if (autoscroll) {
				SendMessage(textbox.Handle, WM_VSCROLL, SB_BOTTOM, 0);
			} else {
				// calling AppendText causes the text box to scroll to the bottom and,
				// therefore, the desired scroll position will have changed.
				SetScrollPos(textbox.Handle, SB_VERT, scroll_pos, true);

				// scroll to the desired scroll position.
				SendMessage(textbox.Handle, WM_VSCROLL, SB_THUMBPOSITION + 0x10000 * scroll_pos, 0);
			}
		}

		/// <summary>
		/// Measures the template in a throwaway RichTextBox with the same font, then adds the
		/// horizontal margins and the vertical margins minus 2; a margin of 3 on every side adds 6
		/// to the width and 4 to the height.
		/// </summary>
		public override Size GetPreferredSize(Size proposedSize)
		{
			if (!calculatePreferredSize)
				return proposedSize;
			RichTextBox rtb2 = new RichTextBox();
			rtb2.Font = this.Font;
			rtb2.Text = preferredTextTemplate;
			Size size = rtb2.GetPreferredSize(Size.Empty);
			rtb2.Dispose();
			Padding padding = this.Margin;
			size.Width += padding.Right + padding.Left;
			size.Height += padding.Top + padding.Bottom - 2;
			return size;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Right) {
				this.Focus();
				string s = this.SelectedText;
				// Cut and Delete need both a writable box and a non-empty selection; Copy needs
				// only the selection.
				bool canWrite = this.Enabled && !this.ReadOnly;
				bool canEdit = canWrite && s.Length > 0;

				menu.miCut.Enabled = canEdit;
				menu.miCopy.Enabled = s.Length > 0;
				menu.miDelete.Enabled = canEdit;
				menu.miUndo.Enabled = this.CanUndo;
				menu.miRedo.Enabled = this.CanRedo;
				// base.Text is the raw content, unlike the trimmed or cleaned Text override.
				menu.miSelectAll.Enabled = base.Text.Length > 0;
				menu.miSelectAllAndCopy.Enabled = menu.miSelectAll.Enabled;
				menu.miPaste.Enabled = canWrite && CanPaste();
				menu.miWordWrap.Checked = this.WordWrap;
				// The open items are hidden unless this selection is a path.
				menu.SetOpenItemsVisible(false, false);
				try {
					// Only selections containing a directory separator are checked on disk;
					// exceptions from the checks leave both items hidden. A file also counts as a
					// directory here, so a file shows both Open File and Open Folder.
					if (s.IndexOf(Path.DirectorySeparatorChar) >= 0) {
						bool isFile = File.Exists(s);
						bool isDir = isFile || Directory.Exists(s);
						menu.SetOpenItemsVisible(isFile, isDir);
					}
				} catch {
				}
			}
			base.OnMouseDown(e);
		}

		/// <summary>
		/// True only when the clipboard offers plain or Unicode text; other formats alone do not
		/// enable Paste.
		/// </summary>
		public virtual bool CanPaste()
		{
			return CanPaste(DataFormats.GetFormat(DataFormats.Text)) || CanPaste(DataFormats.GetFormat(DataFormats.UnicodeText));
		}
		
		/// <summary>
		/// Multiline is on only when the template contains "\n"; a null or single-line template
		/// turns it off, and a multiline one also gets both scroll bars.
		/// </summary>
		public string preferredTextTemplate {
			get {
				return this._preferredTextTemplate;
			}
			set {
				this._preferredTextTemplate = value;
				this.Multiline = value != null && value.Contains("\n");
				if (this.Multiline)
					this.ScrollBars = RichTextBoxScrollBars.Both;
			}
		}

		/// <summary>
		/// Reading may not return what was set: multiline text comes back trimmed, and single-line
		/// text goes through StringEx.Clean.
		/// </summary>
		public override string Text {
			get {
				if (this.Multiline)
					return base.Text.Trim();
				return StringEx.Clean(base.Text);
			}
			set {
				base.Text = value;
			}
		}

		/// <summary>
		/// The menu is disposed after the base and set to null, which is why AllowFind checks it
		/// for null.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing) {
				if (menu != null)
					menu.Dispose();
				menu = null;
			}
		}
	}
}
