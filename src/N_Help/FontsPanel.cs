/*
 * Edits the CHM font, color, TOC style and TOC image options of a Settings object. Three rows each
 * pair a read-only text box with a split button and a charset combo. The text box shows the chosen
 * font as family, rounded size and charset, and the button opens a font dialog or clears the font;
 * the TOC button also holds foreground and background color items. A nested pane holds the TOC
 * style flag combos and two number boxes whose labels preview icons cut from a resource strip.
 * InitFields fills the fnt* and color* fields from CHMOptions, the handlers change them and call
 * updateTextBoxes, and ApplyValues writes them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using System.Drawing;

using Quarelix.Core.UI;
using Quarelix.Core.Win32;
using Quarelix.Core.Utils;

using Quarelix.NüHelp.CHM;

using Quarelix.NüHelp.Properties;

namespace Quarelix.NüHelp
{
    public class FontsPanel : Pane
    {
        /// <summary>
        /// Both dialogs are created on first use by GetFont and miChangeColor, reused afterwards so
        /// they keep their last state, and disposed in Dispose.
        /// </summary>
        FontDialog dialogFont = null;
        ColorDialog dialogColor = null;

        Label lbTOCFont = new Label() { Text = "TOC Font" },
            lbIndexFont = new Label() { Text = "Index Font" },
            lbDefaultFont = new Label() { Text = "Default Font" };

        TextBox tbTOCFont = new TextBox() { ReadOnly = true },
            tbIndexFont = new TextBox() { ReadOnly = true, BackColor = Color.White },
            tbDefaultFont = new TextBox() { ReadOnly = true, BackColor = Color.White };

        Button btnTOCFont,
            btnIndexFont,
            btnDefaultFont;

        ToolStripMenuItem miTOCForegroundColor = new ToolStripMenuItem("Foreground Color...");
        ToolStripMenuItem miTOCBackgroundColor = new ToolStripMenuItem("Background Color...");

        Label lbTOCCharset = new Label() { Text = "Charset" },
            lbIndexCharset = new Label() { Text = "Charset" },
            lbDefaultCharset = new Label() { Text = "Charset" };

        ComboBox comboTOCCharset = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 30 },
            comboIndexCharset = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 30 },
            comboDefaultCharset = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 30 };

        /// <summary>
        /// A null font means no font is set: its text box shows an empty string and ApplyValues
        /// stores an empty family name.
        /// </summary>
        Font fntTOC = null, fntIndex = null, fntDefault = null;

        /// <summary>
        /// Black and white are the defaults, which ApplyValues stores as empty strings and
        /// InitFields restores from them.
        /// </summary>
        Color colorTOCText = Color.Black, colorTOCBackground = Color.White;

        Label lbTOCTreeViewStyles = new Label() { Text = "TOC Tree View Styles" };
        EnumFlagComboBox<TVS> comboTOCTreeViewStyles = new EnumFlagComboBox<TVS>();
        Label lbTOCWindowStyles = new Label() { Text = "TOC Window Styles" };
        EnumFlagComboBox<WS> comboTOCWindowStyles = new EnumFlagComboBox<WS>();
        Label lbTOCWindowExStyles = new Label() { Text = "TOC Window Extended Styles" };
        EnumFlagComboBox<WSEX> comboTOCWindowExStyles = new EnumFlagComboBox<WSEX>();
        Label lbTOCDefaultFolderImage = new Label() { Text = "TOC Default Folder Image", ImageAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// Folder images use values 1 to 8 and item images 9 to 42. Each value v shows images[v -
        /// 1], so together the two ranges cover all 42 cropped icons.
        /// </summary>
        NumericUpDown nudTOCDefaultFolderImage = new NumericUpDown() { DecimalPlaces = 0, Minimum = 1, Maximum = 8 };
        Label lbTOCDefaultItemImage = new Label() { Text = "TOC Default Item Image", ImageAlign = ContentAlignment.MiddleRight };
        NumericUpDown nudTOCDefaultItemImage = new NumericUpDown() { DecimalPlaces = 0, Minimum = 9, Maximum = 42 };

        Image[] images = new Image[42];

        public FontsPanel()
        {
            // Only the TOC button gets the color items; every button gets a Clear item from SB.
            btnTOCFont = SB(miTOCForegroundColor, miTOCBackgroundColor);
            btnIndexFont = SB();
            btnDefaultFont = SB();

            Bitmap bmp = Resources.HelpIcons;
            // Cuts the resource bitmap into 16 by 16 tiles along its top row: tile i starts at x =
            // i * 16, so images[8] comes from x = 128.
            for (int i = 0; i < images.Length; i++)
            {
                int x = i * 16;
                images[i] = CropImage(bmp, new Rectangle(x, 0, 16, 16));
            }

            lbTOCDefaultFolderImage.Image = images[0];
            lbTOCDefaultItemImage.Image = images[8];
            // The handlers index with Value - 1; for example, item value 9 selects images[8], the
            // same icon the label gets initially.
            nudTOCDefaultFolderImage.ValueChanged += delegate { lbTOCDefaultFolderImage.Image = images[Convert.ToInt32(nudTOCDefaultFolderImage.Value) - 1]; };
            nudTOCDefaultItemImage.ValueChanged += delegate { lbTOCDefaultItemImage.Image = images[Convert.ToInt32(nudTOCDefaultItemImage.Value) - 1]; };

            RCLayout r0 = new RCLayout(2);
            r0[lbTOCDefaultFolderImage].fillX = 1;
            r0[lbTOCDefaultItemImage].fillX = 1;
            Pane p0 = new Pane(r0);
            p0.add(lbTOCTreeViewStyles, comboTOCTreeViewStyles);
            p0.add(lbTOCWindowStyles, comboTOCWindowStyles);
            p0.add(lbTOCWindowExStyles, comboTOCWindowExStyles);
            p0.add(lbTOCDefaultFolderImage, nudTOCDefaultFolderImage);
            p0.add(lbTOCDefaultItemImage, nudTOCDefaultItemImage);

            RCLayout layout = new RCLayout(5);
            layout.Col[1].expand = 1;
            layout.Col[1].shrink = 1;
            layout[tbIndexFont].fillX = 1;
            layout[tbTOCFont].fillX = 1;
            layout[tbDefaultFont].fillX = 1;
            // The style pane spans all five columns of its row, so it sits under the three font
            // rows at full width.
            layout[p0].cover = new RCCover(5, 1, new double[5], null);
            layout.OverallInsets = new Insets(10);
            setLayout(layout);

            // Each row has five cells matching the five columns: label, font text box, split
            // button, charset label and charset combo.
            add(lbTOCFont, tbTOCFont, btnTOCFont, lbTOCCharset, comboTOCCharset);
            add(lbIndexFont, tbIndexFont, btnIndexFont, lbIndexCharset, comboIndexCharset);
            add(lbDefaultFont, tbDefaultFont, btnDefaultFont, lbDefaultCharset, comboDefaultCharset);

            add(p0);

            btnIndexFont.Click += btn_Click;
            btnTOCFont.Click += btn_Click;
            btnDefaultFont.Click += btn_Click;
            
            miTOCForegroundColor.Click += miChangeColor;
            miTOCBackgroundColor.Click += miChangeColor;

            // Every GdiCharSet value is listed, sorted by its name rather than its number, and the
            // three combos share the same boxed item array.
            GdiCharSet[] charSets = (GdiCharSet[])Enum.GetValues(typeof(GdiCharSet));
            charSets = charSets.OrderBy(g => Enum.GetName(typeof(GdiCharSet), g)).ToArray();
            object[] charSets2 = charSets.Cast<object>().ToArray();
            comboTOCCharset.Items.AddRange(charSets2);
            comboIndexCharset.Items.AddRange(charSets2);
            comboDefaultCharset.Items.AddRange(charSets2);

            // The default selection is set before the SelectedIndexChanged handlers are attached,
            // so it does not trigger updateTextBoxes during construction.
            comboTOCCharset.SelectedItem = GdiCharSet.ANSI;
            comboIndexCharset.SelectedItem = GdiCharSet.ANSI;
            comboDefaultCharset.SelectedItem = GdiCharSet.ANSI;

            comboIndexCharset.SelectedIndexChanged += new EventHandler(combo_SelectedIndexChanged);
            comboTOCCharset.SelectedIndexChanged += new EventHandler(combo_SelectedIndexChanged);
            comboDefaultCharset.SelectedIndexChanged += new EventHandler(combo_SelectedIndexChanged);
        }

        /// <summary>
        /// Copies the cropRect area of img into a new bitmap of the same size; the caller owns the
        /// result and must dispose it, as Dispose does for images.
        /// </summary>
        public static Bitmap CropImage(Image img, Rectangle cropRect)
        {
            Bitmap src = new Bitmap(cropRect.Width, cropRect.Height);

            using (Graphics g = Graphics.FromImage(src))
            {
                g.DrawImage(img, new Rectangle(0, 0, src.Width, src.Height), cropRect, GraphicsUnit.Pixel);
            }

            return src;
        }

        void miChangeColor(object sender, EventArgs e)
        {
            if (dialogColor == null)
            {
                dialogColor = new ColorDialog() { FullOpen = true, AnyColor = true };
            }

            // The sender decides which color is edited: the background item picks
            // colorTOCBackground, and any other sender picks the text color. Cancelling the dialog
            // leaves both unchanged.
            Color current = (sender == miTOCBackgroundColor) ? colorTOCBackground : colorTOCText;
            dialogColor.Color = current;
            DialogResult res = dialogColor.ShowDialog(FindForm());

            if (res == DialogResult.OK)
            {
                current = dialogColor.Color;

                if (sender == miTOCBackgroundColor)
                {
                    colorTOCBackground = current;
                    tbTOCFont.BackColor = current;
                }
                else
                {
                    colorTOCText = current;
                    tbTOCFont.ForeColor = current;
                }
            }
        }

        /// <summary>
        /// Builds a split button whose drop-down starts with Clear, followed by the given items.
        /// The Clear handler compares the captured btn with the button fields. This works because
        /// it only runs on a click, after the constructor has stored the returned button in its
        /// field.
        /// </summary>
        SplitButton SB(params ToolStripMenuItem[] items)
        {
            SplitButton btn = new SplitButton("Change...");

            ToolStripMenuItem miClear = new ToolStripMenuItem("Clear");
            btn.DropDownMenu.Items.Add(miClear);

            foreach (ToolStripMenuItem item in items)
                btn.DropDownMenu.Items.Add(item);

            miClear.Click += delegate
            {
                if (btn == btnTOCFont) fntTOC = null;
                else if (btn == btnIndexFont) fntIndex = null;
                else if (btn == btnDefaultFont) fntDefault = null;

                updateTextBoxes();
            };

            return btn;
        }
        private void combo_SelectedIndexChanged(object sender, EventArgs e)
        {
            updateTextBoxes();
        }
        private void btn_Click(object src, EventArgs e)
        {
            // Picks the font belonging to the clicked button; any sender other than the TOC and
            // index buttons gets the default font.
            Font f = (src == btnTOCFont) ? fntTOC : ((src == btnIndexFont) ? fntIndex : fntDefault);
            f = GetFont(f);
            // A cancelled dialog returns null, so the stored font and text boxes stay as they
            // were.
            if (f == null) return;

            if (src == btnTOCFont)
                fntTOC = f;
            else if (src == btnIndexFont)
                fntIndex = f;
            else if (src == btnDefaultFont)
                fntDefault = f;

            updateTextBoxes();
        }

        void updateTextBoxes()
        {
            // Rebuilds all three texts from the font fields and current charset selections, then
            // reapplies the TOC colors, so any single change can call this one method.
            tbTOCFont.Text = ToString(fntTOC, (byte)comboTOCCharset.SelectedItem);
            tbIndexFont.Text = ToString(fntIndex, (byte)comboIndexCharset.SelectedItem);
            tbDefaultFont.Text = ToString(fntDefault, (byte)comboDefaultCharset.SelectedItem);

            tbTOCFont.ForeColor = colorTOCText;
            tbTOCFont.BackColor = colorTOCBackground;
        }

        /// <summary>
        /// Joins family, size rounded to an integer and the charset byte with commas. Math.Round
        /// rounds halves to even, so a 10.5 point Arial gives "Arial,10," followed by the charset.
        /// A null font gives an empty string.
        /// </summary>
        static string ToString(Font f, byte charset)
        {
            if (f == null) return "";

            string str = f.FontFamily.Name + "," + (int)Math.Round(f.Size) + "," + charset;
            return str;
        }

        public void InitFields(Settings s)
        {
            CHMOptions o = s.CHMOptions;

            // A font is built only when a family name is present and the size is positive;
            // otherwise the slot is treated as unset.
            if (!String.IsNullOrEmpty(o.TOCFont.FamilyName) && o.TOCFont.Size > 0)
                fntTOC = FontEx.New(o.TOCFont.FamilyName, o.TOCFont.Size);
            else
                fntTOC = null;
            // Setting a charset combo fires combo_SelectedIndexChanged while other fields are
            // still only partly loaded, which is why updateTextBoxes runs again once all fields
            // are set.
            comboTOCCharset.SelectedItem = (GdiCharSet)o.TOCFont.CharSet;

            if (!String.IsNullOrEmpty(o.IndexFont.FamilyName) && o.IndexFont.Size > 0)
                fntIndex = FontEx.New(o.IndexFont.FamilyName, o.IndexFont.Size);
            else
                fntIndex = null;
            comboIndexCharset.SelectedItem = (GdiCharSet)o.IndexFont.CharSet;

            if (!String.IsNullOrEmpty(o.DefaultFont.FamilyName) && o.DefaultFont.Size > 0)
                fntDefault = FontEx.New(o.DefaultFont.FamilyName, o.DefaultFont.Size);
            else
                fntDefault = null;

            // Stored colors are parsed in BGR order, and ApplyValues must write them in the same
            // order.
            RGBOrder order = RGBOrder.BGR;

            comboDefaultCharset.SelectedItem = (GdiCharSet)o.DefaultFont.CharSet;

            // An empty stored string means the default color.
            if (String.IsNullOrEmpty(o.TOCForegroundColor))
                colorTOCText = Color.Black;
            else
                colorTOCText = o.TOCForegroundColor.ToColor(order);

            if (String.IsNullOrEmpty(o.TOCBackgroundColor))
                colorTOCBackground = Color.White;
            else
                colorTOCBackground = o.TOCBackgroundColor.ToColor(order);

            updateTextBoxes();

            comboTOCTreeViewStyles.EnumFlags = (TVS)o.TOCTreeViewStyles;
            comboTOCWindowExStyles.EnumFlags = (WSEX)o.TOCWindowExStyles;
            comboTOCWindowStyles.EnumFlags = (WS)o.TOCWindowStyles;

            // setNUD clamps stored values because NumericUpDown.Value throws for values outside
            // Minimum and Maximum; for example, a stored folder image of 0 becomes 1.
            setNUD(nudTOCDefaultFolderImage, o.TOCDefaultFolderImage);
            setNUD(nudTOCDefaultItemImage, o.TOCDefaultItemImage);
        }
        /// <summary>
        /// Clamps value into the control's Minimum to Maximum range before assigning it.
        /// </summary>
        public static void setNUD(NumericUpDown nud, decimal value)
        {
            if (value < nud.Minimum) value = nud.Minimum;
            else if (value > nud.Maximum) value = nud.Maximum;
            nud.Value = value;
        }
        public void ApplyValues(Settings s)
        {
            CHMOptions o = s.CHMOptions;

            // When no font is set, only FamilyName is cleared; Size and CharSet keep their old
            // values, and InitFields ignores them because the name is empty.
            if (fntTOC != null)
            {
                o.TOCFont.FamilyName = fntTOC.FontFamily.Name;
                // Size is rounded to whole points the same way as in the text box display.
                o.TOCFont.Size = (int)Math.Round(fntTOC.Size);
                o.TOCFont.CharSet = (byte)comboTOCCharset.SelectedItem;
            }
            else
            {
                o.TOCFont.FamilyName = "";
            }

            if (fntIndex != null)
            {
                o.IndexFont.FamilyName = fntIndex.FontFamily.Name;
                o.IndexFont.Size = (int)Math.Round(fntIndex.Size);
                o.IndexFont.CharSet = (byte)comboIndexCharset.SelectedItem;
            }
            else
            {
                o.IndexFont.FamilyName = "";
            }

            if (fntDefault != null)
            {
                o.DefaultFont.FamilyName = fntDefault.FontFamily.Name;
                o.DefaultFont.Size = (int)Math.Round(fntDefault.Size);
                o.DefaultFont.CharSet = (byte)comboDefaultCharset.SelectedItem;
            }
            else
            {
                o.DefaultFont.FamilyName = "";
            }

            o.TOCTreeViewStyles = (int)comboTOCTreeViewStyles.EnumFlags;
            o.TOCWindowExStyles = (int)comboTOCWindowExStyles.EnumFlags;
            o.TOCWindowStyles = (int)comboTOCWindowStyles.EnumFlags;

            RGBOrder order = RGBOrder.BGR;

            // Colors are written as "0x"-prefixed hex in BGR order and compared as strings against
            // the defaults.
            string foreHex = colorTOCText.ToHex("0x", order);
            string backHex = colorTOCBackground.ToHex("0x", order);

            // A black or empty foreground and a white background are stored as empty strings,
            // which InitFields maps back to black and white.
            if (foreHex == Color.Black.ToHex("0x", order) || foreHex == Color.Empty.ToHex("0x", order))
                o.TOCForegroundColor = "";
            else
                o.TOCForegroundColor = foreHex;

            if (backHex == Color.White.ToHex("0x", order))
                o.TOCBackgroundColor = "";
            else
                o.TOCBackgroundColor = backHex;

            o.TOCDefaultFolderImage = Convert.ToInt32(nudTOCDefaultFolderImage.Value);
            o.TOCDefaultItemImage = Convert.ToInt32(nudTOCDefaultItemImage.Value);
        }

        public Font GetFont(Font initFont)
        {
            if (dialogFont == null)
            {
                dialogFont = new FontDialog();
                dialogFont.ShowApply = false;
                dialogFont.ShowEffects = false;
                dialogFont.ShowColor = false;
            }
            // Without an initial font, the dialog keeps whatever font it showed last.
            if (initFont != null) dialogFont.Font = initFont;

            DialogResult res = dialogFont.ShowDialog(FindForm());
            if (res == DialogResult.OK)
            {
                return dialogFont.Font;
            }

            return null;
        }

        /// <summary>
        /// Disposes the base control first, then the lazily created dialogs and the cropped icon
        /// bitmaps. Setting the fields to null keeps a second Dispose call from disposing them
        /// again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (dialogFont != null)
            {
                dialogFont.Dispose();
                dialogFont = null;
            }
            if (dialogColor != null)
            {
                dialogColor.Dispose();
                dialogColor = null;
            }
            if (images != null)
            {
                foreach (Image image in images)
                    image.Dispose();
                images = null;
            }
        }
    }
}
