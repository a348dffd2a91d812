using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// A thin drag handle; its owner handles the mouse and resizes what it stands beside. It paints
    /// a column of grip dots and never takes the focus.
    /// </summary>
    public class ResizeBar : Control
    {
        public ResizeBar()
        {
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int x = Width / 2 - 1;
            using (Brush b = new SolidBrush(SystemColors.ControlDark))
            {
                for (int y = Height / 2 - 8; y <= Height / 2 + 8; y += 4)
                    e.Graphics.FillRectangle(b, x, y, 2, 2);
            }
        }
    }
}
