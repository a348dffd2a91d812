/*
 * Places a host's child controls in rows (Horizontal) or columns (Vertical), starting a new row or
 * column when the next child would pass the host's width or height. WrapLayout is a LayoutEngine,
 * and both its Layout override and its public Layout method run DoLayout with sizing on.
 * PreferredSize runs DoLayout without resizing children, but it still assigns their locations.
 * MenuRenderer draws each menu item's shortcut text smaller, grey and upper-cased. All shortcuts
 * in one drop-down share the leftmost x seen so far, which is cached per drop-down and cleared
 * when the owner's font changes.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Drawing;

namespace Quarelix.Core.UI
{
    public class WrapLayout : LayoutEngine, ILayoutManager
    {
        /// <summary>
        /// Must be set, through Host or directly, before Layout runs, since Layout calls FindForm
        /// on it.
        /// </summary>
        public Control host = null;
        public int hgap = 5;
        public int vgap = 5;
        public LayoutDirection dir;
        Insets _overallInsets;
        double _overallAlignX;
        double _overallAlignY;

        public WrapLayout(LayoutDirection dir)
        {
            this.dir = dir;
        }

        public Insets OverallInsets
        {
            get => _overallInsets;
            set => _overallInsets = value;
        }

        public double OverallAlignX
        {
            get => _overallAlignX;
            set => _overallAlignX = value;
        }

        public double OverallAlignY
        {
            get => _overallAlignY;
            set => _overallAlignY = value;
        }

        #region LayoutEngine Members

        public object Host
        {
            get
            {
                return host;
            }
            set
            {
                host = (Control)value;
            }
        }


        /// <summary>
        /// Returning false tells the parent container that it need not lay itself out again.
        /// </summary>
        public override bool Layout(object container, System.Windows.Forms.LayoutEventArgs layoutEventArgs)
        {
            Layout();
            return false;
        }

        public void Layout()
        {
            Form f = host.FindForm();
            if (f == null) // probably in the Designer; this works, avoids exception
            {
                return;
            }

            Size prefsize;
            DoLayout(host, true, out prefsize);
        }

        /// <summary>
        /// Children go in Controls order. In the horizontal branch x moves right by each width plus
        /// hgap. With host width 100, hgap 5, no padding and three 40x20 children, they land at
        /// (0,0), (45,0) and (0,25), giving a preferred size of 85x45.
        /// </summary>
        void DoLayout(Control host, bool doSize, out Size prefSize)
        {
            int hostWidth = host.Width;
            int hostHeight = host.Height;
            prefSize = new Size();

            if (this.dir == LayoutDirection.Horizontal) // Horizontal WrapLayout
            {

                int x = host.Padding.Left;
                int y = host.Padding.Top;
                bool first = true;
                int maxBaseLine = 0;  // max height of components sitting on baseline

                foreach (Control child in host.Controls)
                {
                    Control c = (Control)child;
                    Size size = c.PreferredSize;
                    if (doSize) c.Size = size;

                    // The first child is never wrapped, even when it is wider than the host.
                    if (first)
                    {
                        c.Location = new Point(x, y);
                        first = false;
                        maxBaseLine = size.Height;
                    }
                    else
                    {
                        // Compares the child's right edge with the whole host width.
                        if ((x + size.Width) > hostWidth) // goto next "line", reset x
                        {
                            x = host.Padding.Left;
                            // The new line starts below the tallest child of the previous line
                            // plus vgap.
                            y = y + maxBaseLine + vgap;

                            maxBaseLine = size.Height;
                            c.Location = new Point(x, y);
                        }
                        else
                        {
                            c.Location = new Point(x, y);
                            if (size.Height > maxBaseLine) maxBaseLine = size.Height;
                        }
                    }

                    x += size.Width;
                    if (x > prefSize.Width) prefSize.Width = x;
                    // Recomputed for each child as the bottom of the current line.
                    prefSize.Height = y + maxBaseLine;

                    x += hgap;
                }

                // Only this horizontal branch adds the right and bottom padding.
                prefSize.Width = prefSize.Width + host.Padding.Right;
                prefSize.Height = prefSize.Height + host.Padding.Bottom;
            }
            else if (this.dir == LayoutDirection.Vertical) // Vertical WrapLayout
            {
                // Mirrors the horizontal branch with the axes swapped: y moves down a column, and
                // a wrap starts a new column right of the widest child so far plus hgap.
                int x = host.Padding.Left;
                int y = host.Padding.Top;
                int maxBaseLine = 0;  // max width of components sitting on baseline
                bool first = true;

                foreach (Control child in host.Controls)
                {
                    Control c = (Control)child;
                    Size size = c.PreferredSize;
                    if (doSize) c.Size = size;

                    if (first)
                    {
                        c.Location = new Point(x, y);
                        first = false;
                        maxBaseLine = size.Width;
                    }
                    else
                    {
                        if ((y + size.Height) > hostHeight) // goto next "row", reset y
                        {
                            x = x + maxBaseLine + hgap;
                            y = host.Padding.Top;

                            maxBaseLine = size.Width;
                            c.Location = new Point(x, y);
                        }
                        else
                        {
                            c.Location = new Point(x, y);
                            if (size.Width > maxBaseLine) maxBaseLine = size.Width;
                        }
                    }


                    y += size.Height;
                    if (y > prefSize.Height) prefSize.Height = y;
                    // Width is the right edge of the current column.
                    prefSize.Width = x + maxBaseLine;

                    y += vgap;
                }
            }
        }

        /// <summary>
        /// We only support PreferredSize for now
        /// </summary>
        public Size PreferredSize
        {
            get
            {
                Size prefsize;
                // Passing false leaves child sizes alone, though locations are still set.
                DoLayout(host, false, out prefsize);

                return prefsize;
            }
        }

        public Size MinimumSize
        {
            get
            {
                // The same as the preferred size, so the host reports no smaller workable size.
                return PreferredSize;
            }
        }
        #endregion
    }




    public class MenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Maps each drop-down strip to the smallest shortcut x computed for it so far.
        /// </summary>
        private System.Collections.Hashtable ht = new System.Collections.Hashtable();
        private int shortcutTextMargin = 5;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            ToolStrip t = e.Item.Owner;
            // Widths measured with the old font no longer apply, so the cache is emptied.
            if (t.Font != cachedFont)
            {
                cachedFont = t.Font;
                ht.Clear();
            }

            ToolStripMenuItem item = e.Item as ToolStripMenuItem;
            if (item != null && item.ShortcutKeys != Keys.None)
            {
                // The branch runs only when the drawn text differs from the item's own Text, which
                // for an item with shortcut keys is the shortcut string.
                if (e.Text != item.Text)
                {
                    ToolStripItem d = e.Item.OwnerItem;
                    ToolStrip m = null;

                    // The drop-down's width is used when the item belongs to a menu item;
                    // otherwise the owning strip's width is used.
                    if (d is ToolStripMenuItem)
                    {
                        m = ((ToolStripMenuItem)d).DropDown;
                    }
                    else
                    {
                        m = e.Item.Owner;
                    }

                    e.TextColor = SystemColors.GrayText;
                    e.TextFormat = TextFormatFlags.VerticalCenter;

                    string text = e.Text;
                    // caseConversion is fixed at Upper; None and Proper leave the text as is.
                    if (caseConversion == CaseConversion.Upper) text = text.ToUpper();
                    else if (caseConversion == CaseConversion.Lower) text = text.ToLower();
                    e.Text = text;

                    float sz = e.TextFont.Size;
                    // The font is cut to 70%, with a floor of 6.8, so 9 gives 6.8 and 12 gives
                    // 8.4.
                    float sz2 = sz * 0.70f;
                    if (sz2 < 6.8f) sz2 = 6.8f;

                    e.TextFont = FontEx.NewSize(e.TextFont, sz2);
                    Size textSz = TextRenderer.MeasureText(e.Graphics, text, e.TextFont);

                    int x = 0;

                    if (m != null)
                    {
                        int w = m.Width;
                        // Right-aligns the text: with width 200 and text width 40, x2 = 200 - 45 =
                        // 155.
                        int x2 = w - (textSz.Width + shortcutTextMargin);
                        int? x3 = (int?)ht[m];
                        // Keeping the smallest x lines every shortcut up with the widest one.
                        // Invalidate repaints items already drawn at a larger x.
                        if (x3 == null || x2 < x3)
                        {
                            x3 = x2;
                            ht[m] = x3;

                            m.Invalidate();
                        }
                        x = (int)x3;
                    }

                    Rectangle r2 = e.TextRectangle;
                    // Only X moves; the rectangle's width is unchanged.
                    r2.X = x;
                    e.TextRectangle = r2;
                }
            }

            // The base draws the text with any colour, format, font and rectangle changed above.
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Starts null, so the first render clears the still-empty table.
        /// </summary>
        Font cachedFont = null;

        CaseConversion caseConversion = CaseConversion.Upper;
        enum CaseConversion
        {
            None,
            Proper,
            Upper,
            Lower
        }
    }


}
