using System;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Add-on to the Windows Forms TrackBar control to address two issues that I have with it:
    ///     1.) The vertical trackbar always forces its height to be the long way -- there is no way 
    ///         to force it to actually be shorter
    ///     2.) The trackbar is forced to have a height of at least 40 when an app uses scaled-Apearance --
    ///         by definition scaled-appearance causes the control's height to scale to 150, 200 or some larger
    ///         value.
    /// </summary>
    class TrackBar2 : System.Windows.Forms.TrackBar
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void SendMessage(IntPtr hwnd, uint msg, IntPtr wp, ref RECT lp);

        private const uint TBM_GETTHUMBRECT = 1049; // http://msdn.microsoft.com/en-us/library/bb761145(v=vs.85).aspx
        private struct RECT { public int Left, Top, Right, Bottom; }

        public TrackBar2()
        {
            // AutoSize is turned off before the height is set, because while it is on the track
            // bar keeps its own height and the assignment below would not stick.
            AutoSize = false;
            // The control is made exactly as tall as its thumb.
            RECT r = GetThumbRect(this);
            this.Height = r.Bottom - r.Top;
        }

        /// <summary>
        /// Layout also gets the thumb height, so a parent that sizes controls from their preferred
        /// size cannot make the bar taller again.
        /// </summary>
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            System.Drawing.Size sz = base.GetPreferredSize(proposedSize);
            RECT r = GetThumbRect(this);
            sz.Height = r.Bottom - r.Top;
            return sz;
        }

        /// <summary>
        /// Reading Handle creates the window handle if it does not exist yet, so this also works
        /// from the constructor.
        /// </summary>
        private static RECT GetThumbRect(System.Windows.Forms.TrackBar trackBar)
        {
            RECT r=new RECT();
            SendMessage(trackBar.Handle, TBM_GETTHUMBRECT, IntPtr.Zero, ref r);
            return r;
        }
    }
}
