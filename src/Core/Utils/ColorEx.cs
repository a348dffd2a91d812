/*
 * Extension methods that forward to HSLColor and ColorUtil, letting a Color be lightened or
 * darkened by a fraction (default 0.10) or written as hex.
 */
using System.Drawing;

namespace Quarelix.Core.Utils
{
    public static class ColorEx
    {
        public static Color Lighter(this Color color, double percent = 0.10)
        {
            return HSLColor.Lighter(color, percent);
        }

        public static Color Darker(this Color color, double percent = 0.10)
        {
            return HSLColor.Darker(color, percent);
        }

        public static string ToHex(this Color c)
        {
            return ColorUtil.ToHex(c);
        }
    }
}
