using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    public static class BitmapUtil
    {
        /// <summary>
        /// Draws text into a bitmap, crops it to the drawn pixels, then rotates or flips it.
        /// Returns a 1x1 bitmap for null or empty text, a zero measured size, or nothing drawn. The
        /// caller owns the returned bitmap.
        /// </summary>
        public static Bitmap CreateIcon(string text, Font font, Color? foreColor = null, DrawMethod drawMethod = DrawMethod.Graphics, bool antialias = true, System.Drawing.RotateFlipType rotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipNone)
        {
            if (string.IsNullOrEmpty(text))
                return new System.Drawing.Bitmap(1, 1);

            if (!foreColor.HasValue)
                foreColor = Color.Black;

            Size s = new Size(1,1);
            Bitmap bitmapTest = new Bitmap(1, 1);
            Graphics grTest = Graphics.FromImage(bitmapTest);
            grTest.TextRenderingHint = TextRenderingHint.AntiAlias;

            // I was in the habit of always using TextRenderer.MeasureText, but Application.MainWindow.Handle didn't always seem to work,
            // so I decided to instead use graphics, since the graphics handle should always be avaialble.
            s = drawMethod == DrawMethod.Graphics ? System.Drawing.Size.Ceiling(grTest.MeasureString(text, font)) : System.Windows.Forms.TextRenderer.MeasureText(text, font);

            int width = s.Width;
            int height = s.Height;

            if (width == 0 || height == 0)
            {
                grTest.Dispose();
                bitmapTest.Dispose();
                return new System.Drawing.Bitmap(1, 1);
            }

            // The bitmap takes its resolution from grTest, so the measured size and the drawn text
            // use the same DPI.
            Bitmap bitmap = new Bitmap(width, height, grTest);
            bitmapTest.Dispose();

            Graphics gr = Graphics.FromImage(bitmap);

            if (antialias)
                gr.TextRenderingHint = grTest.TextRenderingHint;

            if (drawMethod == DrawMethod.Graphics)
            {
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(foreColor.Value))
                    gr.DrawString(text, font, brush, 0, 0); // this draws black text with an anti-alias background making it lighter grayscale, but it cools it with background depending on form color
            }
            else
            {
                TextRenderer.DrawText(gr, text, font, new Point(0, 0), foreColor.Value, Color.White); // the Color.White is necessary otherwise the font's pixels will contain anti-alias pixels (trying to pick up the back color on the form), whether you do antialias or not
            }

            // Trim transparent pixels
            const Int32 NOT_SET = -1;
            // A pixel counts as drawn if any channel, alpha included, is non-zero. Only fully
            // transparent black counts as background. For example, text in columns 3 to 40 of a
            // 50-wide bitmap gives minX 3 and maxX 40.
            Int32 minX = NOT_SET, maxX = NOT_SET, minY = NOT_SET, maxY = NOT_SET;

            // Find minX
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.A != 0 || c.R != 0 || c.G != 0 || c.B != 0)
                    { minX = x; break; }
                }

                // Break from outer loop if column found
                if (minX >= 0) break;
            }

            // If minX not found, then vertical line is empty
            if (minX < 0)
            {
                bitmap.Dispose();
                gr.Dispose();
                grTest.Dispose();
                return new Bitmap(1, 1);
            }

            // Find maxX
            for (int x = width-1; x >= 0; x--)
            {
                for (int y = 0; y < height; y++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.A != 0 || c.R != 0 || c.G != 0 || c.B != 0)
                    { maxX = x; break; }
                }

                // Break from outer loop if column found
                if (maxX >= 0) break;
            }

            // Find minY
            for (int y = 0; y < height; y++)
            {
                // Rows are scanned only between minX and maxX. Both are set by now, because the
                // maxX scan stops at the minX column at the latest.
                for (int x = minX; x <= maxX; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.A != 0 || c.R != 0 || c.G != 0 || c.B != 0)
                    { minY = y; break; }
                }

                // Break from outer loop if column found
                if (minY >= 0) break;
            }

            // Find maxY
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x=minX; x <= maxX; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.A != 0 || c.R != 0 || c.G != 0 || c.B != 0)
                    { maxY = y; break; }
                }

                // Break from outer loop if column found
                if (maxY >= 0) break;
            }

            // Both bounds are inclusive, hence the +1. Columns 3 to 40 give a width of 38.
            var rect = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);

            // Copy rectangle to a new bitmap
            Bitmap bitmap2 = bitmap.Clone(rect, bitmap.PixelFormat);

            bitmap.Dispose();
            gr.Dispose();
            grTest.Dispose();

            // Rotation comes after cropping, so a 90 or 270 degree turn swaps the trimmed width
            // and height.
            bitmap2.RotateFlip(rotateFlipType);

            return bitmap2;
        }
    }
}
