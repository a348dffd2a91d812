/*
 * Extends the WinForms combo box so that items are owner-drawn through a pluggable text formatter,
 * and its preferred width fits the widest item text or a given template string. The constructors
 * install a default formatter that uses ToString, which switches the control to fixed owner
 * drawing. DrawItem then paints each entry with that formatter. GetPreferredSize measures with the
 * same formatter, so the drawn text and the computed width agree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Quarelix.Core.UI
{
    public class ComboBox2 : ComboBox
    {
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Null means the control draws items natively. Set it through TextFormatter so the draw
        /// mode and the DrawItem handler change with it.
        /// </summary>
        private ITextFormatter textFormatter = null;

        /// <summary>
        /// When not null, GetPreferredSize measures this string alone and ignores the items.
        /// </summary>
        public string preferredTextTemplate = null;

        public ComboBox2()
        {

            this.TextFormatter = new TextFormatter();
        }

        /// <summary>
        /// A call with a single string argument binds here rather than to the params overload, so
        /// the string becomes the width template, not an item.
        /// </summary>
        public ComboBox2(string preferredTextTemplate)
            : this()
        {
            this.preferredTextTemplate = preferredTextTemplate;
        }

        public ComboBox2(params object[] items)
            : this()
        {
            if (items != null)
                this.Items.AddRange(items);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Auto-selection is switched off for DropDownList and on for the editable styles, once
            // the native handle exists.
            if (this.DropDownStyle == ComboBoxStyle.DropDownList)
                ComboBoxAutoSelectEx.AutoSelectOff(this);
            else
                ComboBoxAutoSelectEx.AutoSelectOn(this);
        }

        public ITextFormatter TextFormatter
        {
            get
            {
                return textFormatter;
            }
            set
            {
                if (value != null)
                {
                    this.DrawMode = DrawMode.OwnerDrawFixed;
                    this.DrawItem += new DrawItemEventHandler(ComboBox2_DrawItem);
                }
                else
                {
                    this.DrawMode = DrawMode.Normal;
                    this.DrawItem -= new DrawItemEventHandler(ComboBox2_DrawItem);
                }

                textFormatter = value;
            }
        }

        /// <summary>
        /// e.Index is -1 when the selection area itself is painted, so the current SelectedItem is
        /// drawn there, and a null item draws as empty text. A disabled control fills with the
        /// system control color instead of the supplied background.
        /// </summary>
        private void ComboBox2_DrawItem(object src, DrawItemEventArgs e)
        {
            if (textFormatter != null)
            {
                Color color = e.BackColor;
                if (!Enabled)
                    color = SystemColors.Control;
                using (SolidBrush brush = new SolidBrush(color))
                    e.Graphics.FillRectangle(brush, e.Bounds);

                object item = e.Index >= 0 ? Items[e.Index] : SelectedItem;
                string text = item == null ? String.Empty : textFormatter.getText(item);

                // Text rendering
                using (SolidBrush brush = new SolidBrush(e.ForeColor))
                    e.Graphics.DrawString(text, e.Font, brush, e.Bounds.X, e.Bounds.Y);
            }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            using (Graphics g = this.CreateGraphics())
            {
                Font font = this.Font;
                float fltMaxWidth = 0f;

                if (preferredTextTemplate != null)
                {
                    fltMaxWidth = g.MeasureString(preferredTextTemplate, font).Width;
                }
                else
                {
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        // Without a formatter each item is concatenated to an empty string, so a
                        // null item measures as empty text.
                        string s = textFormatter != null ? textFormatter.getText(this.Items[i]) : "" + this.Items[i];
                        SizeF szText = g.MeasureString(s, font);
                        if (szText.Width > fltMaxWidth)
                            fltMaxWidth = szText.Width;
                    }
                }

                // Width added for the drop-down arrow button.
                int arrowWidth = SystemInformation.VerticalScrollBarWidth; // SM_CXVSCROLL, also where user32 is missing

                Padding marg = this.Margin;
                Size sz = base.GetPreferredSize(proposedSize);
                // Only the width is replaced and the height comes from the base. Example: widest
                // text 80.6, arrow 17, margins 3 and 3 gives 80 + 17 + 6 = 103.
                sz.Width = (int)fltMaxWidth + arrowWidth + marg.Left + marg.Right;
                return sz;
            }
        }

        public override string Text
        {
            get
            {
                return Utils.StringEx.Clean(base.Text, " ");
            }
            set
            {
                base.Text = value;
            }
        }
    }

    public class TextFormatter : ITextFormatter
    {
        public virtual string getText(object o)
        {
            if (o == null)
                return String.Empty;
            else
                return o.ToString();
        }
    }
}
