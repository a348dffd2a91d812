using System.Drawing;
using System.Runtime.InteropServices;

namespace Quarelix.Core.Win32
{
    /// <summary>
    /// The native Win32 RECT: the field order and sizes are the native layout, for P/Invoke.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;

        public int X { get { return Left; } }
        public int Y { get { return Top; } }
        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }

        /// <summary>
        /// Moves the rectangle; its size stays.
        /// </summary>
        public Point Location
        {
            get { return new Point(Left, Top); }
            set
            {
                int w = Width, h = Height;
                Left = value.X;
                Top = value.Y;
                Right = Left + w;
                Bottom = Top + h;
            }
        }

        public static explicit operator Rectangle(RECT r)
        {
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }
    }
}
