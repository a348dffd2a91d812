/*
 * Converts colors to and from hex strings in RGB or BGR order, with Color.Empty standing for no
 * color in both directions. Also picks the nearest palette entry by hue, saturation and
 * brightness, reads the desktop colorization color with a fallback, and blends two colors
 * linearly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

namespace Quarelix.Core.Utils
{
    public enum RGBOrder { RGB, BGR };

    public static class ColorUtil
    {
        /// <summary>
        /// Channels are two uppercase hex digits and alpha is appended only when not 255. Example:
        /// ARGB (128, 255, 0, 16) gives #FF001080, or #1000FF80 in BGR order.
        /// </summary>
        public static String ToHex(this Color c, string prefix = "#", RGBOrder order = RGBOrder.RGB)
        {
            if (c.IsEmpty)
                return "";

            string r = c.R.ToString("X").PadLeft(2, '0');
            string g = c.G.ToString("X").PadLeft(2, '0');
            string b = c.B.ToString("X").PadLeft(2, '0');
            string a = (c.A == 255) ? "" : c.A.ToString("X").PadLeft(2, '0');

            if (order == RGBOrder.BGR)
                return prefix + b + g + r + a;
            else
                return prefix + r + g + b + a;
        }

        public static Color ToColor(this string hex, RGBOrder order = RGBOrder.RGB, params string[] prefixes)
        {
            if (hex == null || hex.Length == 0)
                return Color.Empty;

            // With no prefixes given, # and 0x are tried case-insensitively and only the first
            // match is removed.
            if ((prefixes == null) || (prefixes.Length == 0))
                prefixes = new[] { "#", "0x" };

            foreach (string prefix in prefixes)
            {
                int pos = hex.IndexOf(prefix, StringComparison.InvariantCultureIgnoreCase);
                if (pos >= 0)
                {
                    hex = hex.Substring(prefix.Length); // remove the prefix
                    break;
                }
            }

            // Six digits are required, so shorthand like #FFF returns Empty; digits seven and
            // eight, if present, are alpha, and an unparsable alpha falls back to opaque.
            if (hex.Length < 6)
                return Color.Empty;

            try
            {
                int red = 0, green = 0, blue = 0;
                int r = 0, g = 0, b = 0, a = 255;

                CultureInfo Hex = CultureInfo.InvariantCulture;
                System.Globalization.NumberStyles hexNumber = System.Globalization.NumberStyles.HexNumber;

                if (!Int32.TryParse(hex.Substring(0, 2), hexNumber, Hex, out red) || red < 0 || red > 255)
                    return Color.Empty;

                if (!Int32.TryParse(hex.Substring(2, 2), hexNumber, Hex, out green) || green < 0 || green > 255)
                    return Color.Empty;

                if (!Int32.TryParse(hex.Substring(4, 2), hexNumber, Hex, out blue) || blue < 0 || blue > 255)
                    return Color.Empty;

                if (hex.Length >= (6 + 2))
                {
                    if (!Int32.TryParse(hex.Substring(6, 2), hexNumber, Hex, out a) || a < 0 || a > 255)
                        a = 255;
                }

                if (order == RGBOrder.BGR)
                {
                    r = blue;
                    g = green;
                    b = red;
                }
                else
                {
                    r = red;
                    g = green;
                    b = blue;
                }

                // All-zero input such as 00000000 gives Empty rather than transparent black.
                if ((a == 0) && (r == 0) && (g == 0) && (b == 0))
                    return Color.Empty;

                return Color.FromArgb(a, r, g, b);
            }
            catch { }

            return Color.Empty;
        }

        /// <summary>
        /// colors[0] is read first, so the array must be non-empty; ties keep the earlier entry.
        /// The hue gap in degrees is cubed so it outweighs saturation and brightness, which lie in
        /// 0..1. Example: gaps of 10, 0.2 and 0 score 1331 + 1.44 + 1 = 1333.44.
        /// </summary>
        public static Color getClosestColor(Color c, Color[] colors)
        {
            float hue = c.GetHue();
            float sat = c.GetSaturation(); // N.B. returns 0..1
            float br = c.GetBrightness();

            double minDelta = double.MaxValue;
            Color closest = colors[0];
            for (int i = 0; i < colors.Length; i++)
            {
                Color tt = colors[i];

                float dHue = Math.Abs(hue - tt.GetHue());
                // Hue is an angle, so 359 and 1 degrees are 2 apart.
                if (dHue > 180) dHue = 360 - dHue;
                float dSat = Math.Abs(sat - tt.GetSaturation());
                float dBr = Math.Abs(br - tt.GetBrightness());

                double delta = Math.Pow((1 + dHue), 3) + Math.Pow((1 + dSat), 2) + Math.Pow((1 + dBr), 1); // hue has the highest priority, then sat then br (used pow to make results highlight extreme differences)

                if (delta < minDelta)
                {
                    minDelta = delta;
                    closest = tt;
                }
            }

            return closest;
        }

        /// <summary>
        /// Any exception from the colorization call returns fallback.
        /// </summary>
        public static Color GetDesktopColor(Color fallback)
        {
            try
            {
                return Win32.Dwmapi.GetWindowColorizationColor(true);
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// amount 1 gives color and 0 gives backColor; alpha is not blended and the result is
        /// opaque. Example: a red of 200 over 100 at 0.25 gives 50 + 75 = 125.
        /// </summary>
        public static Color Blend(Color color, Color backColor, double amount)
        {
            byte r = (byte)(color.R * amount + backColor.R * (1 - amount));
            byte g = (byte)(color.G * amount + backColor.G * (1 - amount));
            byte b = (byte)(color.B * amount + backColor.B * (1 - amount));
            return Color.FromArgb(r, g, b);
        }
    }
}
