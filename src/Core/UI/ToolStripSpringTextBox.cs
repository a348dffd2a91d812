/*
 * Tool-strip text and combo boxes that stretch to fill the width left on a horizontal strip. Both
 * pass their default and base preferred sizes to a shared helper, which splits the free width
 * evenly among the spring items.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Quarelix.Core.UI {
    public class ToolStripSpringTextBox : ToolStripTextBox, IToolStripSpringItem {

        public override Size GetPreferredSize(Size constrainingSize) {
            return ToolStripSpringItem.GetFillSize(this, this.DefaultSize, base.GetPreferredSize(constrainingSize));
        }
    }

    public class ToolStripSpringComboBox : ToolStripComboBox, IToolStripSpringItem {

        protected override void OnSelectedIndexChanged(EventArgs e) {
            base.OnSelectedIndexChanged(e);
            ClearSelectedText();
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            ClearSelectedText();
        }

        private void ClearSelectedText() {
            // A worker with no work finishes at once, and its completion runs later through the UI
            // thread's message loop, after the combo box has applied its own text selection. The
            // caret is then moved to the end with nothing selected, and errors there are ignored.
            BackgroundWorker w = new BackgroundWorker();
            w.RunWorkerCompleted += w_RunWorkerCompleted;
            w.RunWorkerAsync();
        }
        void w_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            try {
                string s = this.Text;
                Select(s.Length, 0);
                ((BackgroundWorker)sender).Dispose();
            }
            catch {
            }
        }

        public override Size GetPreferredSize(Size constrainingSize) {
            return ToolStripSpringItem.GetFillSize(this, this.DefaultSize, base.GetPreferredSize(constrainingSize));
        }
    }

    internal static class ToolStripSpringItem {
        public static Size GetFillSize(ToolStripItem item, Size defaultSize, Size preferredSize) {
            ToolStrip ts = item.Owner;
            // Hidden items take no space. Items on the overflow menu or on a vertical strip keep
            // their default size.
            if (!item.Visible)
                return Size.Empty;
            else if (item.IsOnOverflow || ts.Orientation == Orientation.Vertical) {
                return defaultSize;
            }
            else {
                // Example: a 500-wide strip with horizontal padding 4, one 30-wide button with
                // margin 2, and two spring items with margin 2 each leaves 500-4-32-2-2 = 460, so
                // each spring item gets 230.
                int width = ts.DisplayRectangle.Width;
                width -= ts.Padding.Horizontal;

                if (ts.OverflowButton.Visible) {
                    width = width - ts.OverflowButton.Width - ts.OverflowButton.Margin.Horizontal;
                }

                int springCount = 0;
                foreach (ToolStripItem it in ts.Items) {
                    if (it.IsOnOverflow || !it.Visible) {
                        // skip
                    }
                    else if (it is IToolStripSpringItem || it == item) {
                        springCount++;
                        width -= it.Margin.Horizontal;
                    }
                    else {
                        width = width - it.Width - it.Margin.Horizontal;
                    }
                }

                if (springCount > 1)
                    width /= springCount;

                // The width never drops below the default width, even when little space is left.
                if (width < defaultSize.Width)
                    width = defaultSize.Width; // min width

                Size sz = preferredSize;
                sz.Width = width;
                return sz;
            }
        }
    }
}
