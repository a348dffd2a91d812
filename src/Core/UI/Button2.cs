using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Custom WinForms button that has AutoSize enabled and 
    /// a default constructor that takes no arguments.
    /// </summary>
    public class Button2 : Button
    {
        /// <summary>
        /// Enables AutoSize.
        /// </summary>
        public Button2() : this("")
        {            
        }

        /// <summary>
        /// Enables AutoSize and allows the caller to set the Text property at construct time.
        /// </summary>
        /// <param name="text"></param>
        public Button2(string text)
        {
            this.Text = text;
            this.AutoSize = true;
            // With GrowAndShrink the button can also shrink below its designed size to fit the
            // text.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }
    }

    /// <summary>
    /// Custom button that always maintains its shape as a square based on its height.
    /// </summary>
    public class SquareButton : Button2
    {
        /// <summary>
        /// Returns a square whose side is the larger of the preferred width and height. For
        /// example, 75x23 becomes 75x75.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size sz = base.GetPreferredSize(proposedSize);
            int width = sz.Width;
            int height = sz.Height;
            int m = (width > height) ? width : height; 
            sz.Width=m;
            sz.Height=m;
            return sz;
        }
    }

    /// <summary>
    /// Extension methods for buttons that have image (like FanPanel has).  Calling the Iconify method
    /// replaces the image with an icon created from the text.
    /// </summary>
    public static class ButtonEx
    {
        /// <summary>
        /// Sets the image of a ButtonBase or Label to an icon drawn from iconText in the control's
        /// font and fore color. Other controls are left unchanged. The icon is rebuilt on every
        /// font change but not on a fore color change. Each call adds another FontChanged handler.
        /// </summary>
        public static void Iconify(this Control control, string iconText, System.Drawing.RotateFlipType rotateFlipType = System.Drawing.RotateFlipType.RotateNoneFlipNone)
        {
            var clr = control.ForeColor;
            // An empty ForeColor is passed as null, so CreateIcon draws in black.
            Color? foreColor = clr.IsEmpty ? null : (Color?)clr;
            Bitmap img = BitmapUtil.CreateIcon(iconText, control.Font, foreColor, drawMethod: DrawMethod.Graphics, antialias: true, rotateFlipType: rotateFlipType);
            SetImage(control, img);
            control.FontChanged += (_, __) =>
            {
                // The old image is read before the new one is set and disposed only afterwards, so
                // the control never holds a disposed image.
                Image image = GetImage(control);
                var clr2 = control.ForeColor;
                Color? foreColor2 = clr2.IsEmpty ? null : (Color?)clr2;
                ButtonEx.SetImage(control, BitmapUtil.CreateIcon(iconText, control.Font, foreColor2, drawMethod: DrawMethod.Graphics, antialias: true, rotateFlipType: rotateFlipType));
                if (image != null)
                    image.Dispose();
            };
        }

        private static Image GetImage(Control control)
        {
            if (control is ButtonBase)
                return ((ButtonBase)control).Image;
            else if (control is Label)
                return ((Label)control).Image;
            else return null;
        }

        private static void SetImage(Control control, Image image)
        {
            if (control is ButtonBase)
                ((ButtonBase)control).Image = image;
            else if (control is Label)
                ((Label)control).Image = image;
        }
    }
}
