/*
 * A panel that wraps a RichTextBox (by default a RichTextBox2) inside a white, padded inner panel.
 * The outer panel's 1-pixel padding shows its back color as a border, and that border takes the
 * highlight color while an editable box has focus. Most members forward to the wrapped box.
 * PlaceholderText only works when the box is a RichTextBox2. WordWrapChanged fires when the
 * WordWrap property changes and when a wrapped RichTextBox2 reports a toggle from its menu.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using System.Drawing.Text;

namespace Quarelix.Core.UI
{
	public class RichTextBoxControl : Panel, IControlWrapper
	{
		/// <summary>
		/// Inner panel whose 3-pixel padding leaves a gap, in the text background color, between
		/// the border and the text.
		/// </summary>
		private class P : Panel
		{
			public P()
			{
				this.DoubleBuffered = true;
				this.BackColor = Color.White;
				this.Dock = DockStyle.Fill;
				this.Padding = new Padding(3);
			}
		}

		private RichTextBox rtb;
		private P p = new P();

		public RichTextBoxControl(string text = "", string preferredTextTemplate="")
			: this(new RichTextBox2(text, preferredTextTemplate))
		{
		}

		public RichTextBoxControl(RichTextBox rtb)
		{
			this.rtb = rtb;

			DoubleBuffered = true;
			rtb.BorderStyle = BorderStyle.None;
			this.BackColor = VisualStyleInformation.TextControlBorder;		// the color around the RichTextBox2 control
			this.Padding = new Padding(1);

			rtb.Dock = DockStyle.Fill;

			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.AutoSize = true;
			// The border is highlighted only for an editable box; LostFocus always restores the
			// normal border color.
			rtb.GotFocus += (sender,e) => { if (!rtb.ReadOnly) BackColor = SystemColors.Highlight; };
			rtb.LostFocus += (sender, e) => this.BackColor = VisualStyleInformation.TextControlBorder;
			if (rtb is RichTextBox2) {
				RichTextBox2 rtb2 = (RichTextBox2)rtb;
				// The event is re-raised with this wrapper as sender, so handlers see the wrapper
				// rather than the inner box.
				rtb2.WordWrapChanged += (sender,e) => { if (WordWrapChanged != null) WordWrapChanged(this, EventArgs.Empty); };
			}

			p.Controls.Add(rtb);
			this.Controls.Add(p);
		}

		public string PlaceholderText {
			get {
				if (rtb is RichTextBox2)
					return ((RichTextBox2)rtb).PlaceholderText;
				else
					return "";
			}
			set {
				if (rtb is RichTextBox2)
					((RichTextBox2)rtb).PlaceholderText = value;
			}
		}

		public RichTextBox RichTextBox {
			get {
				return rtb;
			}
		}

		public bool ReadOnly {
			get {
				return rtb.ReadOnly;
			}
			set {
				// The inner panel gets the same color as the box, so its padding matches the
				// read-only or editable background.
				rtb.BackColor = p.BackColor = value ? System.Drawing.SystemColors.Control : System.Drawing.Color.White;
				rtb.ReadOnly = value;
			}
		}

		public string Text {
			get {
				return rtb.Text;
			}
			set {
				rtb.Text = value;
			}
		}

		private Size? preferredSize = null;

		/// <summary>
		/// A non-null size replaces measurement in GetPreferredSize whatever size is proposed; null
		/// restores asking the wrapped box.
		/// </summary>
		public virtual void SetPreferredSize(Size? preferredSize)
		{
			this.preferredSize = preferredSize;
		}

		public override Size GetPreferredSize(Size proposedSize)
		{
			if (preferredSize.HasValue)
				return preferredSize.Value;
			return rtb.GetPreferredSize(proposedSize);
		}

		public bool Multiline {
			get {
				return rtb.Multiline;
			}
			set {
				rtb.Multiline = value;
			}
		}

		public bool AcceptsTab {
			get {
				return rtb.AcceptsTab;
			}
			set {
				rtb.AcceptsTab = value;
			}
		}

		public bool WordWrap {
			get {
				return rtb.WordWrap;
			}
			set {
				// The event is raised only when the value actually changes.
				bool prop = rtb.WordWrap;
				rtb.WordWrap = value;
				if (prop != value && WordWrapChanged != null)
					WordWrapChanged(this, EventArgs.Empty);
			}
		}

		public bool HideSelection {
			get {
				return rtb.HideSelection;
			}
			set {
				rtb.HideSelection = value;
			}
		}

		public RichTextBoxScrollBars ScrollBars {
			get {
				return rtb.ScrollBars;
			}
			set {
				rtb.ScrollBars = value;
			}
		}

		public event EventHandler WordWrapChanged;

		public int SelectionStart {
			get {
				return rtb.SelectionStart;
			}
			set {
				rtb.SelectionStart = value;
			}
		}

		public void ScrollToCaret()
		{
			rtb.ScrollToCaret();
		}

		public int GetLineFromCharIndex(int index)
		{
			return rtb.GetLineFromCharIndex(index);
		}

		public int GetFirstCharIndexOfCurrentLine()
		{
			return rtb.GetFirstCharIndexOfCurrentLine();
		}

		public void SelectAll()
		{
			rtb.SelectAll();
		}

		public void Select(int start, int length)
		{
			rtb.Select(start, length);
		}

		public int SelectionLength {
			get {
				return rtb.SelectionLength;
			}
			set {
				rtb.SelectionLength = value;
			}
		}

		/// <summary>
		/// Exposes the wrapped box itself as the content control.
		/// </summary>
		public Control ContentControl {
			get {
				return rtb;
			}
		}
	}
}
