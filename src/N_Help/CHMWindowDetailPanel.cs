/*
 * Edits the settings of one CHM help window in a two-column form of labels and input controls.
 * InitFields copies a CHMWindow into the controls and remembers it. ApplyValues writes the
 * controls back into any CHMWindow, and reading Current does that for the remembered window before
 * returning it. Flag fields use EnumFlagComboBox, which turns checked enum names into a bit mask
 * and back. The Jump 1 and Jump 2 text and URL controls are enabled only while the matching button
 * flag is checked, and ReadOnly locks the input controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarelix.NüHelp.CHM;
using System.Windows.Forms;
using Quarelix.Core.UI;
using Quarelix.Core.Win32;

namespace Quarelix.NüHelp
{
    public class CHMWindowDetailPanel : Pane
    {
        /// <summary>
        /// The window passed to the last InitFields call; it stays null until then, so Current
        /// returns null before any InitFields.
        /// </summary>
        CHMWindow current;

        Label lbName = new Label() { Text = "Name / Handle" };
        TextBox tbName = new TextBox();

        Label lbCaption = new Label() { Text = "Window Caption" };
        TextBox tbCaption = new TextBox();

        Label lbButtons = new Label() { Text = "Buttons" };
        EnumFlagComboBox<CHMButton> comboButtons = new EnumFlagComboBox<CHMButton>();

        Label lbWinProps = new Label() { Text = "Window Properties" };
        EnumFlagComboBox<CHMWinProp> comboWinProps = new EnumFlagComboBox<CHMWinProp>();

        Label lbJumpButton1URL = new Label() { Text = "Jump Button 1 URL" };
        /// <summary>
        /// Jump controls start disabled, and comboButtons_CheckedChanged enables each pair once its
        /// button flag is checked.
        /// </summary>
        ComboBoxT<string> comboJumpButton1URL = new ComboBoxT<string>() { Enabled = false };

        Label lbJumpButton1Text = new Label() { Text = "Jump Button 1 Text" };
        TextBox tbJumpButton1Text = new TextBox() { Enabled = false };

        Label lbJumpButton2URL = new Label() { Text = "Jump Button 2 URL" };
        ComboBoxT<string> comboJumpButton2URL = new ComboBoxT<string>() { Enabled = false };

        Label lbJumpButton2Text = new Label() { Text = "Jump Button 2 Text" };
        TextBox tbJumpButton2Text = new TextBox() { Enabled = false };

        Label lbWindowBounds = new Label() { Text = "Window Bounds (X Y W H)" };
        /// <summary>
        /// X and Y may be negative but width and height may not; NumericUpDown throws if InitFields
        /// assigns a value outside these ranges.
        /// </summary>
        NumericUpDown nudWindowX = new NumericUpDown() { DecimalPlaces = 0, Minimum = -9999, Maximum = 9999 };
        NumericUpDown nudWindowY = new NumericUpDown() { DecimalPlaces = 0, Minimum = -9999, Maximum = 9999 };
        NumericUpDown nudWindowW = new NumericUpDown() { DecimalPlaces = 0, Minimum = 0, Maximum = 9999 };
        NumericUpDown nudWindowH = new NumericUpDown() { DecimalPlaces = 0, Minimum = 0, Maximum = 9999 };

        Label lbDefaultPage = new Label() { Text = "Default Page" };
        ComboBoxT<string> comboDefaultPage = new ComboBoxT<string>() { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbHomePage = new Label() { Text = "Home Page" };
        ComboBoxT<string> comboHomePage = new ComboBoxT<string>();

        Label lbTOCWidth = new Label() { Text = "TOC Width" };
        NumericUpDown nudTOCWidth = new NumericUpDown() { Minimum = 0, Maximum = 9999, DecimalPlaces = 0 };

        Label lbWindowStyles = new Label() { Text = "Window Styles" };
        EnumFlagComboBox<WS> comboWindowStyles = new EnumFlagComboBox<WS>();

        Label lbWindowExStyles = new Label() { Text = "Window Extended Styles" };
        EnumFlagComboBox<WSEX> comboWindowExStyles = new EnumFlagComboBox<WSEX>();

        Label lbShowState = new Label() { Text = "Show State" };
        ComboBoxT<SW> comboShowState = new ComboBoxT<SW>((SW[])Enum.GetValues(typeof(SW))) { DropDownStyle = ComboBoxStyle.DropDownList };

        CheckBox cbTOCInitiallyHidden = new CheckBox() { Text = "TOC Initially Hidden" };

        Label lbTabPosition = new Label() { Text = "Tab Position" };
        readonly ComboBoxT<CHMTabPosition> comboTabPosition = new ComboBoxT<CHMTabPosition>() { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbNotifyID = new Label() { Text = "Notify ID" };
        NumericUpDown nudNotifyID = new NumericUpDown() { DecimalPlaces = 0, Maximum = 999999, Minimum = 0 };

        private bool _readOnly = false;

        public CHMWindowDetailPanel()
        {
            // Tab positions are added in enum order, and Top is preselected so the combo has a
            // value before InitFields runs.
            CHMTabPosition[] tabPosEnum = (CHMTabPosition[])Enum.GetValues(typeof(CHMTabPosition));
            comboTabPosition.AddRange(tabPosEnum, false, false);
            comboTabPosition.SelectedItem = CHMTabPosition.Top;

            // Labels go in column 0 and inputs in column 1, which takes the spare width and gives
            // up width when space is short. The controls listed next keep their natural width
            // instead of stretching.
            RCLayout layout = new RCLayout(2);
            layout.Col[1].shrink = 1;
            layout.Col[1].fillX = 1;
            layout[comboTabPosition].fillX = 0;
            layout[comboButtons].fillX = 0;
            layout[nudTOCWidth].fillX = 0;
            layout[nudNotifyID].fillX = 0;

            layout.OverallInsets = new Insets(10);
            setLayout(layout);

            // Each add call fills one row with a label and its control, so this order is the
            // on-screen order.
            add(lbName, tbName);
            add(lbCaption, tbCaption);
            add(lbDefaultPage, comboDefaultPage);
            add(lbHomePage, comboHomePage);
            add(lbWinProps, comboWinProps);
            add(lbWindowBounds, new Pane(nudWindowX, nudWindowY, nudWindowW, nudWindowH));
            add(lbTOCWidth, nudTOCWidth);
            add(lbTabPosition, comboTabPosition);
            add(lbButtons, comboButtons);
            add(lbJumpButton1Text, tbJumpButton1Text);
            add(lbJumpButton1URL, comboJumpButton1URL);
            add(lbJumpButton2Text, tbJumpButton2Text);
            add(lbJumpButton2URL, comboJumpButton2URL);
            // An empty Control fills the second cell so the check box still takes a whole row.
            add(cbTOCInitiallyHidden, new Control());
            add(lbShowState, comboShowState);
            add(lbWindowStyles, comboWindowStyles);
            add(lbWindowExStyles, comboWindowExStyles);
            add(lbNotifyID, nudNotifyID);

            comboButtons.CheckStateChanged += new ItemCheckEventHandler2<Object>(comboButtons_CheckedChanged);
        }

        /// <summary>
        /// Matches by name because the combo's items are the enum names as strings. For example,
        /// checking Jump1 alone enables both Jump 1 controls and disables both Jump 2 controls. It
        /// returns early in read-only mode so it cannot re-enable locked controls.
        /// </summary>
        private void comboButtons_CheckedChanged(Object sender, ItemCheckEventArgs e)
        {
            if (ReadOnly) return;
            bool b1 = comboButtons.CheckedItems.Contains("" + CHMButton.Jump1);
            bool b2 = comboButtons.CheckedItems.Contains("" + CHMButton.Jump2);
            tbJumpButton1Text.Enabled = b1;
            comboJumpButton1URL.Enabled = b1;
            tbJumpButton2Text.Enabled = b2;
            comboJumpButton2URL.Enabled = b2;
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
            // Leaving read-only puts the jump controls back in step with their buttons.
            set { _readOnly = value; SetReadOnly(this, value); comboButtons_CheckedChanged(null, null); }
        }

        /// <summary>
        /// Walks the control tree. Text boxes become read-only but stay enabled, while check
        /// combos, combo boxes, check boxes and number boxes are disabled. Any other control with
        /// children is searched recursively, which reaches the bounds boxes in their nested Pane;
        /// childless controls such as labels are left untouched.
        /// </summary>
        static void SetReadOnly(Control c, bool b)
        {
            if (c is TextBox)
                ((TextBox)c).ReadOnly = b;
            else if (c is ComboCheckBox)
            {
                ((ComboCheckBox)c).Enabled = !b;
            }
            else if (c is ComboBox || c is CheckBox || c is NumericUpDown)
                c.Enabled = !b;
            else if (c.Controls.Count > 0) foreach (Control cc in c.Controls)
                    SetReadOnly(cc, b);
        }

        /// <summary>
        /// Each read writes the form's values into the remembered window first, so the caller gets
        /// it with the current edits applied.
        /// </summary>
        public CHMWindow Current
        {
            get
            {
                if (current != null) this.ApplyValues(current);
                return current;
            }
        }

        /// <summary>
        /// Loads w into every control and remembers it for Current. The files list supplies the
        /// choices for the page and jump URL combos.
        /// </summary>
        public void InitFields(CHMWindow w, List<string> files)
        {
            current = w;

            tbName.Text = w.Name;
            tbCaption.Text = w.TitleBarText;

            OptionsPanel.InitFileCombo(comboDefaultPage, w.DefaultFile, files);
            OptionsPanel.InitFileCombo(comboHomePage, w.HomeFile, files);

            comboWinProps.EnumFlags = (CHMWinProp)w.WinProp;

            nudWindowH.Value = w.WindowBounds.Height;
            nudWindowW.Value = w.WindowBounds.Width;
            nudWindowX.Value = w.WindowBounds.X;
            nudWindowY.Value = w.WindowBounds.Y;

            nudTOCWidth.Value = w.TOCWidth;
            comboTabPosition.SelectedItem = (CHMTabPosition)w.TabPosition;

            comboButtons.EnumFlags = (CHMButton)w.ButtonBar;
            tbJumpButton1Text.Text = w.Jump1ButtonText;
            tbJumpButton2Text.Text = w.Jump2ButtonText;
            OptionsPanel.InitFileCombo(comboJumpButton1URL, w.Jump1ButtonURL, files);
            OptionsPanel.InitFileCombo(comboJumpButton2URL, w.Jump2ButtonURL, files);

            comboShowState.SelectedItem = (SW)w.ShowState;
            cbTOCInitiallyHidden.Checked = w.TOCInitiallyHidden;
            // The int is reinterpreted as uint before becoming WS, so the full bit pattern is
            // kept; ApplyValues casts back through uint the same way.
            comboWindowStyles.EnumFlags = (WS)(uint)w.WindowStyles;
            comboWindowExStyles.EnumFlags = (WSEX)(uint)w.WindowExStyles;
            nudNotifyID.Value = w.NotifyID;

            // Syncs the jump controls with the button flags just loaded; this is skipped while
            // ReadOnly is true.
            comboButtons_CheckedChanged(null, null);
        }

        /// <summary>
        /// Overwrites every field of w that the form covers. Page and URL values come from the
        /// combos' Text, so a typed entry is kept even when it is not in the list.
        /// </summary>
        public void ApplyValues(CHMWindow w)
        {
            w.Name = tbName.Text;
            w.TitleBarText = tbCaption.Text;
            w.DefaultFile = comboDefaultPage.Text;
            w.HomeFile = comboHomePage.Text;

            w.WinProp = (int)comboWinProps.EnumFlags;
            w.WindowBounds.Height = Convert.ToInt32(nudWindowH.Value);
            w.WindowBounds.Width = Convert.ToInt32(nudWindowW.Value);
            w.WindowBounds.X = Convert.ToInt32(nudWindowX.Value);
            w.WindowBounds.Y = Convert.ToInt32(nudWindowY.Value);
            w.TOCWidth = Convert.ToInt32(nudTOCWidth.Value);
            w.TabPosition = (int)comboTabPosition.SelectedItem;

            w.ButtonBar = (int)comboButtons.EnumFlags;
            w.Jump1ButtonText = tbJumpButton1Text.Text;
            w.Jump2ButtonText = tbJumpButton2Text.Text;
            w.Jump1ButtonURL = comboJumpButton1URL.Text;
            w.Jump2ButtonURL = comboJumpButton2URL.Text;

            w.ShowState = (int)comboShowState.SelectedItem;
            w.TOCInitiallyHidden = cbTOCInitiallyHidden.Checked;
            w.WindowStyles = (int)(uint)comboWindowStyles.EnumFlags;
            w.WindowExStyles = (int)(uint)comboWindowExStyles.EnumFlags;
            w.NotifyID = Convert.ToInt32(nudNotifyID.Value);
        }
    }

    public class EnumFlagComboBox<T> : ComboCheckBox where T: struct, IConvertible
    {
        /// <summary>
        /// Items are the enum names sorted alphabetically rather than by value; EnumFlags turns
        /// each name back into its value with Enum.Parse.
        /// </summary>
        public EnumFlagComboBox() : base(new object[0], false)
        {
            string[] arr = Enum.GetNames(typeof(T));
            Items.AddRange(arr.OrderBy(tv => tv).ToArray());
        }

        public T EnumFlags
        {
            // ORs together the values of all checked names; with nothing checked the result is 0.
            // For example, checking names worth 1 and 4 returns the T value 5.
            get
            {
                Type type = typeof(T);
                ulong value = 0;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (ItemChecked[i])
                    {
                        object item = Items[i];
                        Enum eVal = (Enum)Enum.Parse(type, "" + item);
                        ulong uiVal = Convert.ToUInt64(eVal);
                        value |= uiVal;
                    }
                }
                return (T)Enum.ToObject(type, value);
            }
            // A name is checked when every bit of its value is already in the mask, tested as
            // flags | item == flags. With mask 6, a name worth 2 is checked (6 | 2 = 6) but one
            // worth 8 is not (6 | 8 = 14). A name worth 0 is always checked, and a multi-bit name
            // is checked only when all its bits are set.
            set
            {
                long flags = Convert.ToInt64(value);
                Type type = typeof(T);
                for (int i = 0; i < Items.Count; i++)
                {
                    object item = Items[i];
                    Enum eVal = (Enum)Enum.Parse(type, "" + item, true);
                    long iVal = Convert.ToInt64(eVal);
                    long checkbits = flags | iVal;
                    ItemChecked[item] = (flags == checkbits);
                }
            }
        }
    }
}
