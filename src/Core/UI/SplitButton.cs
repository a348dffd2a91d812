/*
 * Two drop-down buttons: SplitButton, a push button, and SplitToggleButton, a check box drawn as a
 * button, each with its own ToolStripDropDownMenu. A left mouse press inside the arrow strip at
 * the right edge shows the menu under the button and sets arrowClicked, so the Click that follows
 * is swallowed. Presses elsewhere go to the base control as usual. SplitToggleButton reuses
 * SplitButton's static ArrowWidth and PaintArrow, so both controls size and draw the arrow strip
 * the same way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// A button with a drop-down arrow at its right edge: a click on the arrow opens DropDownMenu
    /// below the button, a click elsewhere is an ordinary Click.
    /// </summary>
    public class SplitButton : Button
    {
        /// <summary>
        /// Owned by the button and disposed with it; callers fill it through DropDownMenu.
        /// </summary>
        private ToolStripDropDownMenu menu = new ToolStripDropDownMenu();
        /// <summary>
        /// Set on every mouse down and cleared by the Click it suppresses.
        /// </summary>
        private bool arrowClicked = false;
        /// <summary>
        /// Stays null until MenuFontSizeOffset is set; OnFontChanged reapplies it only then.
        /// </summary>
        private float? menuFontSizeOffset = null;

        public SplitButton(string text)
        {
            Text = text;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        public ToolStripDropDownMenu DropDownMenu
        {
            get { return menu; }
        }

        /// <summary>
        /// The menu font is the button font plus this many points.
        /// </summary>
        public float MenuFontSizeOffset
        {
            set
            {
                menuFontSizeOffset = value;
                // Math.Max keeps the size at least 1 point: a 9-point font with offset -10 gives a
                // 1-point menu font.
                menu.Font = Font.NewSize(Math.Max(1f, Font.Size + value));
            }
        }

        internal static int ArrowWidth(Control c)
        {
            // At least 12 pixels, otherwise three quarters of the font height: Font.Height 20
            // gives 15.
            return Math.Max(12, c.Font.Height * 3 / 4);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            if (menuFontSizeOffset.HasValue) MenuFontSizeOffset = menuFontSizeOffset.Value;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size s = base.GetPreferredSize(proposedSize);
            // Widens the preferred size by the arrow strip, so the text does not run under the
            // arrow.
            s.Width += ArrowWidth(this);
            return s;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only a left press whose X falls in the rightmost ArrowWidth pixels counts;
            // base.OnMouseDown is skipped then, so no MouseDown event is raised for it.
            arrowClicked = e.Button == MouseButtons.Left && e.X >= Width - ArrowWidth(this);
            if (arrowClicked)
                menu.Show(this, 0, Height);
            else
                base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Down opens the menu from the keyboard, but only when it has items; base still runs
            // afterwards.
            if (e.KeyCode == Keys.Down && menu.Items.Count > 0)
            {
                menu.Show(this, 0, Height);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnClick(EventArgs e)
        {
            // Drops the Click that follows an arrow press and resets the flag, so the next click
            // is normal again.
            if (arrowClicked)
            {
                arrowClicked = false;
                return;
            }
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            PaintArrow(this, pevent.Graphics);
        }

        /// <summary>
        /// Draws the separator line and the down arrow of the split part.
        /// </summary>
        internal static void PaintArrow(Control c, Graphics g)
        {
            // The separator stands at Width - w from y 4 to Height - 5. The triangle, 8 pixels
            // wide and 4 high, is centred in the strip: with Width 100 and w 15, x is 85 and cx is
            // 92.
            int w = ArrowWidth(c);
            int x = c.Width - w;
            // A disabled control draws its arrow in GrayText; the separator always uses
            // ControlDark.
            Color color = c.Enabled ? c.ForeColor : SystemColors.GrayText;
            using (Pen pen = new Pen(SystemColors.ControlDark))
                g.DrawLine(pen, x, 4, x, c.Height - 5);
            int cx = x + w / 2, cy = c.Height / 2;
            using (Brush b = new SolidBrush(color))
                g.FillPolygon(b, new Point[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 2) });
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Setting menu to null makes a second Dispose skip it; DropDownMenu returns null after
            // that.
            if (disposing && menu != null)
            {
                menu.Dispose();
                menu = null;
            }
        }
    }

    /// <summary>
    /// A check box drawn as a toggle button, with a drop-down arrow at its right edge that opens
    /// DropDownMenu; a click elsewhere toggles it.
    /// </summary>
    public class SplitToggleButton : CheckBox
    {
        /// <summary>
        /// The same owned menu and arrow flag as SplitButton, with no font offset and no keyboard
        /// opening.
        /// </summary>
        private ToolStripDropDownMenu menu = new ToolStripDropDownMenu();
        private bool arrowClicked = false;

        public SplitToggleButton(string text)
        {
            Text = text;
            // Appearance.Button makes the check box draw as a button that stays pressed while
            // checked.
            Appearance = Appearance.Button;
            TextAlign = ContentAlignment.MiddleLeft;
        }

        public ToolStripDropDownMenu DropDownMenu
        {
            get { return menu; }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size s = base.GetPreferredSize(proposedSize);
            // Uses SplitButton's arrow width, so both button kinds reserve the same strip.
            s.Width += SplitButton.ArrowWidth(this);
            return s;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Same arrow test as SplitButton: a left press in the right strip opens the menu and
            // keeps the check state unchanged.
            arrowClicked = e.Button == MouseButtons.Left && e.X >= Width - SplitButton.ArrowWidth(this);
            if (arrowClicked)
                menu.Show(this, 0, Height);
            else
                base.OnMouseDown(e);
        }

        protected override void OnClick(EventArgs e)
        {
            if (arrowClicked)
            {
                // Suppresses the toggle that the arrow press's Click would otherwise cause.
                arrowClicked = false;
                return;
            }
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            // Draws over the base rendering, as SplitButton does.
            SplitButton.PaintArrow(this, pevent.Graphics);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && menu != null)
            {
                menu.Dispose();
                menu = null;
            }
        }
    }
}
