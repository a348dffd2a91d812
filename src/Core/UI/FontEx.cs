using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Font helpers: new fonts by family or size, a glyph test, and the choice of the first usable
    /// font from a list of candidates.
    /// </summary>
    public static class FontEx
    {
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetGlyphIndicesW(IntPtr hdc, string text, int c, [Out] ushort[] indices, int flags);

        private const int GGI_MARK_NONEXISTING_GLYPHS = 1;

        public static Font New(string familyName, float size)
        {
            return new Font(familyName, size);
        }

        /// <summary>
        /// The same family, in a new size and, when given, a new style.
        /// </summary>
        public static Font NewSize(this Font font, float size, FontStyle? style = null)
        {
            return new Font(font.FontFamily, size, style ?? font.Style, font.Unit, font.GdiCharSet, font.GdiVerticalFont);
        }

        /// <summary>
        /// A font size that is never below one point, for sizes reached by adding a delta.
        /// </summary>
        public static double SizeD(double size)
        {
            return Math.Max(1.0, size);
        }

        /// <summary>
        /// True when the font is the family it was asked for (not a substitute) and has a glyph for
        /// every character of the text. Where GDI cannot be asked, the family test decides.
        /// </summary>
        public static bool HasGlyphs(Font font, string text)
        {
            if (font == null || !string.Equals(font.Name, font.OriginalFontName ?? font.Name, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrEmpty(text))
                return true;
            try
            {
                IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
                IntPtr hFont = font.ToHfont();
                try
                {
                    IntPtr old = SelectObject(hdc, hFont);
                    ushort[] indices = new ushort[text.Length];
                    GetGlyphIndicesW(hdc, text, text.Length, indices, GGI_MARK_NONEXISTING_GLYPHS);
                    SelectObject(hdc, old);
                    foreach (ushort i in indices)
                        if (i == 0xFFFF) return false;
                    return true;
                }
                finally
                {
                    DeleteObject(hFont);
                    DeleteDC(hdc);
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                return true;
            }
        }

        /// <summary>
        /// The first candidate whose font has the glyphs of its text; the last candidate when none
        /// has. Names, texts, sizes and styles pair up by index; styles may be null or short, and
        /// the other lists may differ in length.
        /// </summary>
        public static FontMetricData CreateFont(string[] fontNames, string[] texts, float[] sizes, FontStyle[] styles = null)
        {
            FontMetricData result = null;
            // The shortest list decides how many candidates there are.
            int n = Math.Min(fontNames.Length, Math.Min(texts.Length, sizes.Length));
            for (int i = 0; i < n; i++)
            {
                FontStyle style = styles != null && i < styles.Length ? styles[i] : FontStyle.Regular;
                Font font = new Font(fontNames[i], sizes[i], style);
                if (result != null) result.Font.Dispose();
                result = new FontMetricData(font, texts[i]);
                if (HasGlyphs(font, texts[i])) break;
            }
            return result;
        }

        public static void CreateFont(string[] fontNames, float[] sizes, FontStyle[] styles, string[] texts, out Font font, out string text)
        {
            FontMetricData d = CreateFont(fontNames, texts, sizes, styles);
            font = d.Font;
            text = d.Text;
        }
    }

    /// <summary>
    /// A font chosen from a list of candidates, with the text that goes with it.
    /// </summary>
    public class FontMetricData
    {
        public Font Font { get; private set; }
        public string Text { get; private set; }

        public FontMetricData(Font font, string text)
        {
            Font = font;
            Text = text;
        }
    }
}
