using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Static helpers for window placement across monitors and for converting between screen pixels
    /// and WPF device-independent units.
    /// </summary>
    public static class ScreenUtils
    {
        /// <summary>
        /// Finds how far the given window must move so that it appears entirely on a single screen.  Candidate offsets are built from the working area edges of every screen.
        /// The candidate with the smallest movement that places the whole window on one screen is chosen.
        /// Returns the offset to add to (x,y); (0,0) if no candidate fits.
        /// </summary>
        public static System.Drawing.Point FitOnScreen(int x, int y, int w, int h)
        {
            // Slot 0 is the zero offset, so a window that already fits whole on a screen is kept
            // where it is, since no other candidate can move less than 0.
            List<System.Drawing.Point> pts = new List<System.Drawing.Point>();
            pts.Add(new System.Drawing.Point(0, 0));

            //
            // this code snippet generates edge and corner offsets for each screen, aligning the window with each side of the screen's working area.
            //
            // this code tries to view all of the available screen area as rectangular.  by using the working area of each screen, the taskbar
            // is left out of the usable space.
            //
            // the calculations are simplified by treating the points as offsets of the top left corner of the window, so the original window
            // dimensions apply to each point that we add.
            //
            foreach (Screen sc in Screen.AllScreens)
            {
                Rectangle rect = sc.WorkingArea;

                // Offsets that line the window's top, bottom, left and right edges up with the
                // working area edges. Example: working area Y=0, height 1040, window y=1000, h=100
                // gives dy2 = 1040 - 1100 = -60.
                int dy1 = rect.Y - y;
                int dy2 = rect.Y + rect.Height - (y + h);
                int dx1 = rect.X - x;
                int dx2 = rect.X + rect.Width - (x + w);

                pts.Add(new System.Drawing.Point(dx1, 0));
                pts.Add(new System.Drawing.Point(dx2, 0));
                pts.Add(new System.Drawing.Point(0, dy1));
                pts.Add(new System.Drawing.Point(0, dy2));

                // Corner offsets move both axes at once, for a window that hangs off two sides.
                pts.Add(new System.Drawing.Point(dx1, dy1));
                pts.Add(new System.Drawing.Point(dx1, dy2));
                pts.Add(new System.Drawing.Point(dx2, dy1));
                pts.Add(new System.Drawing.Point(dx2, dy2));
            }

            // Movement is measured as |dx| + |dy|, so min starts at the largest int and any
            // fitting candidate replaces it.
            int min = Int32.MaxValue;
            int maxPtCount = 0;
            // If no candidate fits on any single screen, the zero offset is returned and the
            // window stays put.
            System.Drawing.Point p = pts[0];
            foreach (System.Drawing.Point pt in pts)
            {
                // Corners are numbered clockwise from the top left: 0 top-left, 1 top-right, 2
                // bottom-right, 3 bottom-left.
                int x0 = x + pt.X;
                int y0 = y + pt.Y; // translated back to screen coordinates
                int x1 = x0 + w;
                int y1 = y0;
                int x2 = x1;
                int y2 = y0 + h;
                int x3 = x0;
                int y3 = y2;
                bool p0 = false;
                bool p1 = false;
                bool p2 = false;
                bool p3 = false;
                int inscreen = 0;
                foreach (Screen sc in Screen.AllScreens)
                {
                    Rectangle rect = sc.WorkingArea;
                    bool p00 = false;
                    bool p11 = false;
                    bool p22 = false;
                    bool p33 = false;
                    // The bounds test is inclusive, so a corner lying exactly on the right or
                    // bottom edge still counts as inside.
                    if ((x0 >= rect.X && x0 <= rect.X + rect.Width) && (y0 >= rect.Y && y0 <= rect.Y + rect.Height)) // point 0 is inside screen
                        p00 = p0 = true;
                    if ((x1 >= rect.X && x1 <= rect.X + rect.Width) && (y1 >= rect.Y && y1 <= rect.Y + rect.Height)) // point 1 is inside screen
                        p11 = p1 = true;
                    if ((x2 >= rect.X && x2 <= rect.X + rect.Width) && (y2 >= rect.Y && y2 <= rect.Y + rect.Height)) // point 2 is inside screen
                        p22 = p2 = true;
                    if ((x3 >= rect.X && x3 <= rect.X + rect.Width) && (y3 >= rect.Y && y3 <= rect.Y + rect.Height)) // point 3 is inside screen
                        p33 = p3 = true;

                    // All four corners must lie inside one screen. Corners that are spread over
                    // several screens do not count as fitting.
                    if (p00 && p11 && p22 && p33) // all 4 points inside this screen
                    {
                        inscreen = 1; // we found the target window fits on this screen
                        break;
                    }
                }

                int c = 0;
                if (p0) c++;
                if (p1) c++;
                if (p2) c++;
                if (p3) c++;

                int npt = Math.Abs(pt.X) + Math.Abs(pt.Y);
                // The strict < keeps the first candidate on a tie, so the zero offset beats any
                // other zero-length move.
                if (inscreen == 1 && npt < min)
                {
                    maxPtCount = c;
                    p = pt;
                    min = npt;
                }
            }
            return p;
        }

        /// <summary>
        /// Measures what portion of the given rectangle overlaps the screens (summed over all screens) and returns true if it is at least the threshold
        /// </summary>
        public static bool IsOnScreen(this System.Drawing.Rectangle r, double threshold = 0.60)
        {
            int totalOverlap = 0;
            foreach (Screen sc in Screen.AllScreens)
            {
                Rectangle r2 = sc.Bounds;
                Rectangle int0 = Rectangle.Intersect(r2, r);
                int overlap = int0.Width * int0.Height;
                totalOverlap += overlap;
            }
            // A rectangle with zero width or height divides by zero here, giving NaN or infinity
            // rather than an exception.
            double p = (double)totalOverlap / (r.Width * r.Height);
            return p >= threshold;
        }

        /// <summary>
        /// Finds the screen that overlaps the given window region by the largest amount.  Returns the primary screen if 0 screens overlap the given region.
        /// </summary>
        public static Screen MostOverlap(this Rectangle r)
        {
            // When nothing overlaps, the primary screen is returned, and a tie keeps the screen
            // found first.
            Screen screen0 = Screen.PrimaryScreen;
            int overlap0 = 0;
            foreach (Screen scrn in Screen.AllScreens)
            {
                Rectangle r2 = scrn.Bounds;
                Rectangle int1 = Rectangle.Intersect(r2, r);
                int overlap1 = int1.Width * int1.Height;
                if (overlap1 > overlap0)
                {
                    overlap0 = overlap1;
                    screen0 = scrn;
                }
            }
            return screen0;
        }
        public static System.Windows.Point ToPoint(int screenX, int screenY)
        {
            return new System.Windows.Point(
            ScreenUtils.PixelsToPoints(screenX, LengthDirection.Horizontal),
            ScreenUtils.PixelsToPoints(screenY, LengthDirection.Vertical));
        }
        public static System.Windows.Point ToPoint(System.Drawing.Point screen)
        {
            return ToPoint(screen.X, screen.Y);
        }
        /// <summary>
        /// Converts the specified measurement in wpf points to pixels on the default monitor.  
        /// Assumes the default monitor resolution matches the DPI setting in Windows.
        /// </summary>
        public static int PointsToPixels(double wpfPoints, LengthDirection direction)
        {
            double result = 0;
            // Scale factor = primary screen pixels / WPF units. Example: 1920 px over 1536 units
            // at 125% is 1.25, so 100 points gives 125 px.
            if (direction == LengthDirection.Horizontal)
                result = wpfPoints * System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;
            else
                result = wpfPoints * System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / SystemParameters.PrimaryScreenHeight;
            return (int)Math.Round(result);
        }
        /// <summary>
        /// Converts the specified measurement in pixels to wpf points (using the default monitor resolution and Windows DPI setting).
        /// Assumes the default monitor resolution matches the DPI setting in Windows.
        /// </summary>
        public static double PixelsToPoints(int pixels, LengthDirection direction)
        {
            if (direction == LengthDirection.Horizontal)
                return pixels * SystemParameters.PrimaryScreenWidth / System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            else
                return pixels * SystemParameters.PrimaryScreenHeight / System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
        }
    }
}
