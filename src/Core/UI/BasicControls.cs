/*
 * Text-box helpers for WinForms: an extension that shows grey cue text in an empty box through the
 * Win32 cue-banner message, and a text box that can report cleaned text and size itself from a
 * sample string. TextBox2 caches its preferred size and marks the cache stale whenever the text,
 * padding, margin, font or sample changes, so layout only remeasures after one of those events.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Quarelix.Core.UI {
    public static class TextBoxBaseEx {
        const int EM_SETCUEBANNER = 0x1501;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern Int32 SendMessage(IntPtr hWnd, int msg, int wParam,
                                        [MarshalAs(UnmanagedType.LPWStr)]string lParam);

        /// <summary>
        /// The message needs a native window, so if none exists yet the text is sent from
        /// HandleCreated. That handler stays attached, so the text is sent again each time the
        /// handle is recreated. A wParam of 0 lets the banner disappear while the box has focus.
        /// </summary>
        public static void SetPlaceHolderText(this TextBox tb, string text) {
            if (tb.IsHandleCreated) {
                SendMessage(tb.Handle, EM_SETCUEBANNER, 0, text);
            } else {
                tb.HandleCreated += (sender, args) =>
                {
                    SendMessage(tb.Handle, EM_SETCUEBANNER, 0, text);
                };
            }
        }
    }

    public class TextBox2 : TextBox, IControl2 {
        public bool CleanText { get; set; }

        private string _preferredTextTemplate = "";
        public string PreferredTextTemplate { 
            get {
                return _preferredTextTemplate;
            }
            set {
                recalcPreferredSize = true;
                _preferredTextTemplate = value;
                // A sample containing a newline makes the box multiline with both scroll bars, so
                // the box can be sized to show a block of text.
                this.Multiline = value != null && value.Contains("\n");
                if (this.Multiline)
                    this.ScrollBars = ScrollBars.Both;
            }
        }

        public virtual bool IsEditField { get; set; }

        public bool calculatePreferredSize = true;
        private bool recalcPreferredSize = true;
        private Size szPreferred = Size.Empty;

        public TextBox2(string text = "", string preferredTextTemplate="") {
            this.Text = text;
            this.PreferredTextTemplate = preferredTextTemplate;
            CleanText = true;
            IsEditField = true;
        }

        protected override void OnTextChanged(EventArgs e) {
            recalcPreferredSize = true;
            base.OnTextChanged(e);
        }

        protected override void OnPaddingChanged(EventArgs e) {
            recalcPreferredSize = true;
            base.OnPaddingChanged(e);
        }

        protected override void OnMarginChanged(EventArgs e) {
            recalcPreferredSize = true;
            base.OnMarginChanged(e);
        }

        protected override void OnFontChanged(EventArgs e) {
            recalcPreferredSize = true;
            base.OnFontChanged(e);
        }

        /// <summary>
        /// Returns the cached size unless a change has flagged a remeasure. With
        /// calculatePreferredSize off, it just returns proposedSize.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            if (!calculatePreferredSize)
                return proposedSize;
            else if (!recalcPreferredSize)
                return szPreferred;
            recalcPreferredSize = false;

            // Without a handle, measuring uses a Graphics for the screen, so sizing still works
            // before the control is shown.
            using (Graphics g = IsHandleCreated ? CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero)) {
                SizeF szf = g.MeasureString(PreferredTextTemplate, this.Font);
                Padding m = this.Margin;

                Size sz = base.GetPreferredSize(proposedSize);
                // Width comes from the sample, not the current text: a sample 120 pixels wide with
                // margins of 3 on each side gives 126. Height stays the base height unless the box
                // is multiline, when it is the sample's measured height.
                sz.Width = (int)szf.Width + m.Left + m.Right;
                if (this.Multiline)
                    sz.Height = (int)szf.Height;

                szPreferred = sz;
                return sz;
            }
        }

        /// <summary>
        /// Splits only on spaces, so "  a   b " becomes "a b", while tabs and newlines stay inside
        /// words.
        /// </summary>
        public static string clean(string s) {
            s = s.Trim();
            string[] words = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return String.Join(" ", words);
        }

        public override string Text {
            get {
                // With CleanText on, single-line reads collapse spaces through clean and multiline
                // reads only trim the ends. The stored text is never changed.
                if (CleanText)
                    return Multiline ? base.Text.Trim() : clean(base.Text);
                else
                    return base.Text;
            }
            set {
                base.Text = value;
            }
        }
    }
}
