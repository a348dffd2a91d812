/*
 * Extends the WinForms check box so its mark can be drawn larger than the system size, scaled from
 * the control's height by CheckMarkHeightFactor. GetPreferredSize widens the auto-size result by
 * the extra mark width and caches it until the text, font, padding, appearance, flat style or
 * factor changes. OnPaint lets the base control paint first, then covers the standard mark with
 * the back color and draws the enlarged one. It draws through the visual-style renderer or through
 * ControlPaint, depending on RenderWithVisualStyles. TestForm builds a form for trying each option
 * on a sample box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Quarelix.Core.UI
{
    public class CheckBox2 : CheckBox, IControl2
    {
        /// <summary>
        /// Set by every change that alters the preferred size, and cleared once GetPreferredSize
        /// stores a fresh value in szPreferred.
        /// </summary>
        private bool recalcPreferredSize = true;
        private Size szPreferred = Size.Empty;
        private bool scaleCheckMark;
        /// <summary>
        /// Null means the application-wide visual style setting decides how OnPaint draws the mark.
        /// </summary>
        private Nullable<bool> renderWithVisualStyles;
        /// <summary>
        /// Fraction of the client height, less two pixels, used for the enlarged mark; getCheckSize
        /// never lets the result drop below the system menu check width.
        /// </summary>
        private double checkMarkHeightFactor = 0.5;
        /// <summary>
        /// Only stored and returned through IsEditField in this class.
        /// </summary>
        private bool isEditField;

        /// <summary>
        /// FlatStyle here goes through the new property below, so the cached preferred size is
        /// already marked stale while the box is being built.
        /// </summary>
        public CheckBox2()
        {
            TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            ScaleCheckMark = true;
            AutoSize = true;
            IsEditField = true;
        }

        public CheckBox2(string text) : this()
        {
            Text = text;
        }
        public CheckBox2(string text, bool isChecked)
            : this()
        {
            Text = text;
            Checked = isChecked;
        }

        /// <summary>
        /// Bumps up the size of the check mark.
        /// </summary>
        public bool ScaleCheckMark
        {
            get { return this.scaleCheckMark; }
            set { this.scaleCheckMark = value; }
        }

        public Nullable<bool> RenderWithVisualStyles
        {
            get { return renderWithVisualStyles; }
            set { renderWithVisualStyles = value; }
        }

        /// <summary>
        /// Since the check box is adjustable to take up more height and its auto-size calculates the preferred height
        /// based on what is necessary just for the text, we need to add a multiplier to come up with the additional
        /// height needed for the check box, otherwise the check box is cut off which looks un-professional.
        /// 
        /// Generally when this value is set (to a value from 0 to 1) the caller should set AutoSize to false and set its anchor
        /// to TopLeft.
        /// </summary>
        /// <remarks>BasicStateSave stores and recalls this value.</remarks>
        public double CheckMarkHeightFactor
        {
            get { return this.checkMarkHeightFactor; }
            set
            {
                // The preferred width depends on the factor, so the cached size has to be
                // recalculated, and an auto-sized box takes it at its parent's next layout.
                recalcPreferredSize = true; 
                this.checkMarkHeightFactor = value;
                if (AutoSize && Parent != null)
                    Parent.PerformLayout(this, "CheckMarkHeightFactor");
            }
        }

        /// <summary>
        /// The extra width of the enlarged mark depends on the style, so the cached size is
        /// recalculated.
        /// </summary>
        public new FlatStyle FlatStyle
        {
            get { return base.FlatStyle; }
            set
            {
                recalcPreferredSize = true;
                base.FlatStyle = value;
            }
        }


        #region Appearance change functions

        /// <summary>
        /// The appearance, font, text and padding overrides each only mark the cached size stale
        /// before the base handler runs, so the next layout pass remeasures.
        /// </summary>
        protected override void OnAppearanceChanged(EventArgs e)
        {
            recalcPreferredSize = true;
            base.OnAppearanceChanged(e);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            recalcPreferredSize = true;        
            base.OnFontChanged(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            recalcPreferredSize = true;        
            base.OnTextChanged(e);
        }

        protected override void OnPaddingChanged(EventArgs e)
        {
            recalcPreferredSize = true;        
            base.OnPaddingChanged(e);
        }

        /// <summary>
        /// This function is necessary to accomodate the ScaleCheckMark functionality, because the size of the
        /// check mark is part of the returned size from this function and it must be calculated up-front, before
        /// the TableLayoutPanel (or other parent) calls MeasureLayout.
        /// </summary>
        /// <param name="proposedSize"></param>
        /// <returns></returns>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // With scaling off, sizing is left entirely to the base control, and the cache is
            // neither read nor written.
            if (!ScaleCheckMark)
                return base.GetPreferredSize(proposedSize);

            // The cached size is returned whatever proposedSize is passed, until one of the
            // setters or change handlers marks it stale.
            if (!recalcPreferredSize)
                return szPreferred;

            this.recalcPreferredSize = false;
            if (this.Text.Length == 0)
            {
                // just make it square
                Size sz4 = TextRenderer.MeasureText(" ", this.Font);
                Size sz5 = this.SizeFromClientSize(sz4);
                // The height gets five extra pixels plus the vertical padding, while the width is
                // just the enlarged mark, so an empty box is exactly as wide as its mark.
                sz5.Height = sz5.Height + 5;
                sz5.Height += Padding.Vertical;
                sz5.Width = getCheckSize(CheckMarkHeightFactor);
                this.szPreferred = sz5;
                return sz5;
            }

            // These style-dependent extra pixels are added to the width growth below: Flat takes 9
            // and the other styles take 3.
            int sz = 3;
            if (this.FlatStyle == System.Windows.Forms.FlatStyle.Flat)
                sz = 9;

            Size size2 = base.GetPreferredSize(proposedSize);
            Size size3 = size2;
            // Example: if getCheckSize gives 14, MenuCheckSize.Width is 13 and the style is Flat,
            // the base width grows by 14 - 13 + 9 = 10.
            size3.Width += (getCheckSize(CheckMarkHeightFactor) - System.Windows.Forms.SystemInformation.MenuCheckSize.Width) + sz;
            this.szPreferred = size3;
            return size3;        
        }

        #endregion

        #region Paint / DrawCheckBox functions


        /// <summary>
        /// Example: with a client height of 30 and a factor of 0.5 this gives 0.5 × 28 = 14, unless
        /// the menu check width is larger, in which case that width is used; the cast truncates any
        /// fraction.
        /// </summary>
        private int getCheckSize(double heightFactor)
        {
            return (int)Math.Max(heightFactor * (this.ClientSize.Height - 2), (double)SystemInformation.MenuCheckSize.Width);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (!ScaleCheckMark)
                return;

            // size is the full usable height (factor 1) and size2 is the enlarged mark, which is
            // centered vertically within size.
            int size = getCheckSize(1);
            int size2 = getCheckSize(CheckMarkHeightFactor);
            Size menuCheckSize = SystemInformation.MenuCheckSize;

            // An explicit RenderWithVisualStyles value overrides the application setting for this
            // box only.
            bool flag = RenderWithVisualStyles.HasValue ? RenderWithVisualStyles.Value : System.Windows.Forms.Application.RenderWithVisualStyles;
            if (flag)
            {
                // The bitmap's resolution is scaled by the ratio of the system check size to the
                // target size before the renderer draws into it, for example halved when size2 is
                // twice the menu check width.
                float num = ((float)menuCheckSize.Width) / ((float)size2);
                float num2 = ((float)menuCheckSize.Height) / ((float)size2);
                Bitmap image = new Bitmap(size2, size2);
                float horizontalResolution = image.HorizontalResolution;
                float verticalResolution = image.VerticalResolution;
                image.SetResolution(horizontalResolution * num, verticalResolution * num2);
                Graphics graphics = Graphics.FromImage(image);
                CheckBoxRenderer.DrawCheckBox(graphics, new Point(1, 1), GetCheckBoxState(this));
                int left = Padding.Left;
                Brush brush = new SolidBrush(BackColor);
                // Painting the back color over the left strip hides the mark the base control
                // already drew.
                e.Graphics.FillRectangle(brush, 0, 0, size2, size);
                // Example: size 28 and size2 14 put the image at y = (28 - 14) / 2 + max(28 / 20,
                // 2) = 7 + 2 = 9, with x at the left padding.
                e.Graphics.DrawImage(image, new Point(left, (size - size2) / 2 + Math.Max(size / 20, 2)));
                graphics.Dispose();
                image.Dispose();
                brush.Dispose();
            }
            else
            {
                // The same centering with a smaller nudge: size 28 and size2 14 give 7 + max(0, 1)
                // = 8.
                int num10 = (size - size2) / 2 + Math.Max(size / 30, 1);
                Rectangle rectangle = new Rectangle(0, num10, size2, size2);
                Brush brush2 = new SolidBrush(BackColor);
                Graphics g = e.Graphics;
                g.FillRectangle(brush2, rectangle);
                brush2.Dispose();
                // The cover fill starts at x 0, while the mark itself is drawn at the left
                // padding.
                rectangle.X = Padding.Left;

                // Flat style adds the Flat flag so ControlPaint draws the flat look, and the
                // indeterminate state draws the mixed box instead of the plain one.
                ButtonState state = GetButtonState(this);
                if (FlatStyle == System.Windows.Forms.FlatStyle.Flat)
                    state |= ButtonState.Flat;
                if (CheckState == System.Windows.Forms.CheckState.Indeterminate)
                    ControlPaint.DrawMixedCheckBox(g, rectangle, state);
                else
                    ControlPaint.DrawCheckBox(g, rectangle, state);
            }
        }

        /// <summary>
        /// Builds ControlPaint flags: Pushed only while the box is enabled, the pointer is over the
        /// control and the left button is held; Checked for both checked and indeterminate states;
        /// Inactive whenever the box is disabled.
        /// </summary>
        private static ButtonState GetButtonState(System.Windows.Forms.CheckBox cb)
        {
            if (cb.Enabled)
            {
                // determine if the mouse is within the check box area
                Point pt = cb.PointToClient(Control.MousePosition);
                ButtonState bs = cb.ClientRectangle.Contains(pt) && (Control.MouseButtons & MouseButtons.Left) != 0 ? ButtonState.Pushed : ButtonState.Normal;
                if (cb.CheckState == System.Windows.Forms.CheckState.Checked || cb.CheckState == System.Windows.Forms.CheckState.Indeterminate)
                    return bs | ButtonState.Checked;
                return bs;
            }
            else
            {
                if (cb.CheckState == System.Windows.Forms.CheckState.Checked || cb.CheckState == System.Windows.Forms.CheckState.Indeterminate)
                    return ButtonState.Checked | ButtonState.Inactive;
                else
                    return ButtonState.Inactive;
            }
        }

        /// <summary>
        /// Maps enabled state, hover, the left button and the check state to one of twelve renderer
        /// states; pressed requires the pointer to be over the control, and a disabled box ignores
        /// the mouse entirely.
        /// </summary>
        private static CheckBoxState GetCheckBoxState(System.Windows.Forms.CheckBox cb)
        {
            if (cb.Enabled)
            {
                // determine if the mouse is within the check box area
                Point pt = cb.PointToClient(Control.MousePosition);
                if (cb.ClientRectangle.Contains(pt))
                {
                    if ((Control.MouseButtons & MouseButtons.Left) != 0)
                    {
                        if (cb.CheckState == System.Windows.Forms.CheckState.Checked)
                            return CheckBoxState.CheckedPressed;
                        else if (cb.CheckState == System.Windows.Forms.CheckState.Indeterminate)
                            return CheckBoxState.MixedPressed;

                        return CheckBoxState.UncheckedPressed;
                    }
                    else
                    {

                        if (cb.CheckState == System.Windows.Forms.CheckState.Checked)
                            return CheckBoxState.CheckedHot;
                        else if (cb.CheckState == System.Windows.Forms.CheckState.Indeterminate)
                            return CheckBoxState.MixedHot;

                        return CheckBoxState.UncheckedHot;
                    }
                }
                else
                {
                    if (cb.CheckState == System.Windows.Forms.CheckState.Checked)
                        return CheckBoxState.CheckedNormal;
                    else if (cb.CheckState == System.Windows.Forms.CheckState.Indeterminate)
                        return CheckBoxState.MixedNormal;

                    return CheckBoxState.UncheckedNormal;
                }
            }
            else
            {
                if (cb.CheckState == System.Windows.Forms.CheckState.Checked)
                    return CheckBoxState.CheckedDisabled;
                else if (cb.CheckState == System.Windows.Forms.CheckState.Indeterminate)
                    return CheckBoxState.MixedDisabled;

                return CheckBoxState.UncheckedDisabled;
            }
        }
        #endregion

        /// <summary>
        /// Builds a demo form in which each toggle in the top pane changes one property of the
        /// sample box and invalidates the whole form, so the change is repainted at once.
        /// </summary>
        public static Form TestForm()
        {
            Form f = new Form2();
            f.Size = new Size(600, 600);
            CheckBox2 cb = new CheckBox2 { Text = "The Check Box" };
            CheckBox2 cbScale = new CheckBox2 { Text = "Scale Check Mark", Checked = cb.ScaleCheckMark };
            CheckBox2 cbTri = new CheckBox2 { Text = "Tri-State", Checked = cb.ThreeState };
            CheckBox2 cbEnabled = new CheckBox2 { Text = "Enable", Checked = true };
            CheckBox2 cbFlat = new CheckBox2 { Text = "Flat", Checked = cb.FlatStyle == FlatStyle.Flat };
            CheckBox2 cbVis = new CheckBox2 { Text = "Visual Style", Checked = cb.UseVisualStyleBackColor };
            CheckBox2 cbEmptyText = new CheckBox2 { Text = "Empty Text" };
            // The items are doubles, so casting SelectedItem to double in the handler below always
            // holds.
            ComboBoxT<object> comboScale = new ComboBoxT<object>(new object[] { 1d, .5, 1d / 3 }) { DropDownStyle = ComboBoxStyle.DropDownList };
            Pane p1 = new Pane(cbScale, cbTri, cbEnabled, cbFlat, cbVis, cbEmptyText);
            Pane p2 = new Pane(new Label { Text = " " }, cb, new Label { Text = "Height Factor" }, comboScale);
            Pane p = new Pane(LayoutDirection.Vertical, p1, p2) { Dock = DockStyle.Fill };
            f.Controls.Add(p);
            cbScale.CheckedChanged += delegate { cb.ScaleCheckMark = cbScale.Checked; f.Invalidate(true); };
            cbTri.CheckedChanged += delegate { cb.ThreeState = cbTri.Checked; f.Invalidate(true); };
            cbEnabled.CheckedChanged += delegate { cb.Enabled = cbEnabled.Checked; f.Invalidate(true); };
            cbFlat.CheckedChanged += delegate { cb.FlatStyle = cbFlat.Checked ? System.Windows.Forms.FlatStyle.Flat : System.Windows.Forms.FlatStyle.Standard; f.Invalidate(true); };
            cbVis.CheckedChanged += delegate { cb.RenderWithVisualStyles = cbVis.Checked; f.Invalidate(true); };
            cbEmptyText.CheckedChanged += delegate { cb.Text = cbEmptyText.Checked ? "" : "The Check Box"; f.Invalidate(true); };
            comboScale.SelectedIndexChanged += delegate { cb.CheckMarkHeightFactor = (double)comboScale.SelectedItem; f.Invalidate(true); };
            return f;
        }

        public bool IsEditField
        {
            get { return isEditField; }
            set { isEditField = value; }
        }
    }
}
