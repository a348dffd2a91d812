using System;
using System.Drawing;

namespace Quarelix.Core.Utils
{
    /// <summary>
    /// Hue, saturation and lightness of a colour, each from 0 to 1, and the way back to RGB.
    /// </summary>
    public class HSLColor
    {
        public double H, S, L;
        public int Alpha = 255;

        public HSLColor(Color c)
        {
            Alpha = c.A;
            H = c.GetHue() / 360.0;
            S = c.GetSaturation();
            L = c.GetBrightness();
        }

        public Color ToColor()
        {
            double r = L, g = L, b = L;
            if (S != 0)
            {
                double q = L < 0.5 ? L * (1 + S) : L + S - L * S;
                double p = 2 * L - q;
                r = Hue(p, q, H + 1.0 / 3);
                g = Hue(p, q, H);
                b = Hue(p, q, H - 1.0 / 3);
            }
            return Color.FromArgb(Alpha, To255(r), To255(g), To255(b));
        }

        private static int To255(double v)
        {
            return (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
        }

        private static double Hue(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        /// <summary>
        /// Moves the lightness the given fraction of the way to white.
        /// </summary>
        public static Color Lighter(Color color, double percent)
        {
            HSLColor hsl = new HSLColor(color);
            hsl.L += (1 - hsl.L) * percent;
            return hsl.ToColor();
        }

        /// <summary>
        /// Moves the lightness the given fraction of the way to black.
        /// </summary>
        public static Color Darker(Color color, double percent)
        {
            HSLColor hsl = new HSLColor(color);
            hsl.L -= hsl.L * percent;
            return hsl.ToColor();
        }
    }
}
