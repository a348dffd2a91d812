using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// The library's tab control: its preferred size fits the largest tab page.
    /// </summary>
    public class TabControl2 : TabControl
    {
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size max = Size.Empty;
            foreach (TabPage p in TabPages)
            {
                Size s = p.Controls.Count == 1 ? p.Controls[0].GetPreferredSize(Size.Empty) : p.GetPreferredSize(Size.Empty);
                s += p.Padding.Size;
                max = new Size(Math.Max(max.Width, s.Width), Math.Max(max.Height, s.Height));
            }
            // The tab strip and the page border come on top of the page.
            Rectangle display = DisplayRectangle;
            return new Size(max.Width + Width - display.Width, max.Height + Height - display.Height);
        }
    }
}
