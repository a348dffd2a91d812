/*
 * Menu item whose image is drawn from a text glyph in a given font and colour. The image is
 * redrawn at a matching size whenever the item's font changes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Quarelix.Core.UI {

    public class ToolStripMenuItem2 : ToolStripMenuItem {

        public string ImageText { get; set; }
        public Font ImageFont { get; set; }
        public Color? ImageColor { get; set; }
        public RotateFlipType RotateFlipType { get; private set; }

        float oldFontSize = 0f;
        // The icon font that this item made; the one passed in belongs to the caller.
        Font ownImageFont = null;
        public ToolStripMenuItem2(string text, string imageText, Font imageFont, Color? imageColor = null, RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone) : base(text) {
            // With no scaling, the drawn icon keeps the size that its font gives it.
            this.ImageScaling = ToolStripItemImageScaling.None;
            this.RotateFlipType = rotateFlipType;
            this.ImageText = imageText;
            this.ImageFont = imageFont;
            this.ImageColor = imageColor;
            if (imageFont != null) this.Image = (Image)BitmapUtil.CreateIcon(imageText, imageFont, imageColor, DrawMethod.Graphics, true, RotateFlipType);
            // The starting font size is the reference for later size changes.
            this.oldFontSize = Font.Size;
        }

        protected override void OnFontChanged(EventArgs e) {
            base.OnFontChanged(e);
            Font font = this.Font;
            if (ImageFont != null) {
                // The icon font changes by the same amount as the item font: an item going from 9
                // to 11 points moves a 12-point icon font to 14.
                float adjustBy = font.Size - oldFontSize;                
                Font oldImageFont = ImageFont;
                ImageFont = FontEx.NewSize(ImageFont, ImageFont.Size + adjustBy);
                // Only a font made here is disposed; the font the caller passed in is left alone.
                if (oldImageFont == ownImageFont) oldImageFont.Dispose();
                ownImageFont = ImageFont;
                Image image = this.Image;
                this.Image = (Image)BitmapUtil.CreateIcon(ImageText, ImageFont, ImageColor, DrawMethod.Graphics, true, RotateFlipType);
                // The replaced icon image is disposed once the new one is set.
                image.Dispose();
            }
            oldFontSize = font.Size;
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) {
                if (this.Image != null)
                    this.Image.Dispose();
            }
        }
    }
}
