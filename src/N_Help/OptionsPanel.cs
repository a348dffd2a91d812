/*
 * Builds a Windows Forms panel that edits help-compilation settings and copies them between the
 * controls and a Settings object with its CHMOptions. The controls are created as field
 * initializers. The constructor arranges them in three stacked areas: a labelled grid of general
 * fields, the compiler path group, and a scrolling area that holds the compile and general option
 * groups. It also wires two events. InitFields loads a Settings instance and the list of source
 * files into the controls, and ApplyValues later writes the edited values back. The compiler path
 * is the exception: in both directions it goes to and from SharedSettings.Default rather than the
 * Settings object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quarelix.Core.UI;
using Quarelix.NüHelp.CHM;

namespace Quarelix.NüHelp
{
    public class OptionsPanel : Pane
    {
        /// <summary>
        /// Returns a new list on each call, so callers may modify it freely. Each entry is one
        /// string holding a hexadecimal code followed by a display name. The combo shows the whole
        /// string, ApplyValues copies the selected entry into CHMOptions.Language unchanged, and
        /// InitFields selects it again by that same string.
        /// </summary>
        static public List<string> GetLanguages()
        {
            return new List<string>()
            {
	            "0x0436 Afrikaans - South Africa",
	            "0x041c Albanian - Albania",
	            "0x0484 Alsatian",
	            "0x045e Amharic - Ethiopia",
	            "0x0401 Arabic - Saudi Arabia",
	            "0x1401 Arabic - Algeria",
	            "0x3c01 Arabic - Bahrain",
	            "0x0c01 Arabic - Egypt",
	            "0x0801 Arabic - Iraq",
	            "0x2c01 Arabic - Jordan",
	            "0x3401 Arabic - Kuwait",
	            "0x3001 Arabic - Lebanon",
	            "0x1001 Arabic - Libya",
	            "0x1801 Arabic - Morocco",
	            "0x2001 Arabic - Oman",
	            "0x4001 Arabic - Qatar",
	            "0x2801 Arabic - Syria",
	            "0x1c01 Arabic - Tunisia",
	            "0x3801 Arabic - U.A.E.",
	            "0x2401 Arabic - Yemen",
	            "0x042b Armenian - Armenia",
	            "0x044d Assamese",
	            "0x082c Azeri (Cyrillic)",
	            "0x042c Azeri (Latin)",
	            "0x046d Bashkir",
	            "0x042d Basque",
	            "0x0423 Belarusian",
	            "0x0445 Bengali (India)",
	            "0x0845 Bengali (Bangladesh)",
	            "0x141A Bosnian (Bosnia/Herzegovina)",
	            "0x047e Breton",
	            "0x0402 Bulgarian",
	            "0x0455 Burmese",
	            "0x0403 Catalan",
	            "0x045c Cherokee - United States",
	            "0x0804 Chinese - People's Republic of China",
	            "0x1004 Chinese - Singapore",
	            "0x0404 Chinese - Taiwan",
	            "0x0c04 Chinese - Hong Kong SAR",
	            "0x1404 Chinese - Macao SAR",
	            "0x0483 Corsican",
	            "0x041a Croatian",
	            "0x101a Croatian (Bosnia/Herzegovina)",
	            "0x0405 Czech",
	            "0x0406 Danish",
	            "0x048c Dari",
	            "0x0465 Divehi",
	            "0x0413 Dutch - Netherlands",
	            "0x0813 Dutch - Belgium",
	            "0x0466 Edo",
	            "0x0409 English - United States",
	            "0x0809 English - United Kingdom",
	            "0x0c09 English - Australia",
	            "0x2809 English - Belize",
	            "0x1009 English - Canada",
	            "0x2409 English - Caribbean",
	            "0x3c09 English - Hong Kong SAR",
	            "0x4009 English - India",
	            "0x3809 English - Indonesia",
	            "0x1809 English - Ireland",
	            "0x2009 English - Jamaica",
	            "0x4409 English - Malaysia",
	            "0x1409 English - New Zealand",
	            "0x3409 English - Philippines",
	            "0x4809 English - Singapore",
	            "0x1c09 English - South Africa",
	            "0x2c09 English - Trinidad",
	            "0x3009 English - Zimbabwe",
	            "0x0425 Estonian",
	            "0x0438 Faroese",
	            "0x0429 Farsi",
	            "0x0464 Filipino",
	            "0x040b Finnish",
	            "0x040c French - France",
	            "0x080c French - Belgium",
	            "0x2c0c French - Cameroon",
	            "0x0c0c French - Canada",
	            "0x240c French - Democratic Rep. of Congo",
	            "0x300c French - Cote d'Ivoire",
	            "0x3c0c French - Haiti",
	            "0x140c French - Luxembourg",
	            "0x340c French - Mali",
	            "0x180c French - Monaco",
	            "0x380c French - Morocco",
	            "0xe40c French - North Africa",
	            "0x200c French - Reunion",
	            "0x280c French - Senegal",
	            "0x100c French - Switzerland",
	            "0x1c0c French - West Indies",
	            "0x0462 Frisian - Netherlands",
	            "0x0467 Fulfulde - Nigeria",
	            "0x042f FYRO Macedonian",
	            "0x0456 Galician",
	            "0x0437 Georgian",
	            "0x0407 German - Germany",
	            "0x0c07 German - Austria",
	            "0x1407 German - Liechtenstein",
	            "0x1007 German - Luxembourg",
	            "0x0807 German - Switzerland",
	            "0x0408 Greek",
	            "0x046f Greenlandic",
	            "0x0474 Guarani - Paraguay",
	            "0x0447 Gujarati",
	            "0x0468 Hausa - Nigeria",
	            "0x0475 Hawaiian - United States",
	            "0x040d Hebrew",
	            "0x0439 Hindi",
	            "0x040e Hungarian",
	            "0x0469 Ibibio - Nigeria",
	            "0x040f Icelandic",
	            "0x0470 Igbo - Nigeria",
	            "0x0421 Indonesian",
	            "0x045d Inuktitut",
	            "0x083c Irish",
	            "0x0410 Italian - Italy",
	            "0x0810 Italian - Switzerland",
	            "0x0411 Japanese",
	            "0x0486 K'iche",
	            "0x044b Kannada",
	            "0x0471 Kanuri - Nigeria",
	            "0x0860 Kashmiri",
	            "0x0460 Kashmiri (Arabic)",
	            "0x043f Kazakh",
	            "0x0453 Khmer",
	            "0x0487 Kinyarwanda",
	            "0x0457 Konkani",
	            "0x0412 Korean",
	            "0x0440 Kyrgyz (Cyrillic)",
	            "0x0454 Lao",
	            "0x0476 Latin",
	            "0x0426 Latvian",
	            "0x0427 Lithuanian",
	            "0x046e Luxembourgish",
	            "0x043e Malay - Malaysia",
	            "0x083e Malay - Brunei Darussalam",
	            "0x044c Malayalam",
	            "0x043a Maltese",
	            "0x0458 Manipuri",
	            "0x0481 Maori - New Zealand",
	            "0x047a Mapudungun",
	            "0x044e Marathi",
	            "0x047c Mohawk",
	            "0x0450 Mongolian (Cyrillic)",
	            "0x0850 Mongolian (Mongolian)",
	            "0x0461 Nepali",
	            "0x0861 Nepali - India",
	            "0x0414 Norwegian (Bokmål)",
	            "0x0814 Norwegian (Nynorsk)",
	            "0x0482 Occitan",
	            "0x0448 Oriya",
	            "0x0472 Oromo",
	            "0x0479 Papiamentu",
	            "0x0463 Pashto",
	            "0x0415 Polish",
	            "0x0416 Portuguese - Brazil",
	            "0x0816 Portuguese - Portugal",
	            "0x0446 Punjabi",
	            "0x0846 Punjabi (Pakistan)",
	            "0x046B Quecha - Bolivia",
	            "0x086B Quecha - Ecuador",
	            "0x0C6B Quecha - Peru",
	            "0x0417 Rhaeto-Romanic",
	            "0x0418 Romanian",
	            "0x0818 Romanian - Moldava",
	            "0x0419 Russian",
	            "0x0819 Russian - Moldava",
	            "0x043b Sami (Lappish)",
	            "0x044f Sanskrit",
	            "0x043c Scottish Gaelic",
	            "0x046c Sepedi",
	            "0x0c1a Serbian (Cyrillic)",
	            "0x081a Serbian (Latin)",
	            "0x0459 Sindhi - India",
	            "0x0859 Sindhi - Pakistan",
	            "0x045b Sinhalese - Sri Lanka",
	            "0x041b Slovak",
	            "0x0424 Slovenian",
	            "0x0477 Somali",
	            "0x042e Sorbian",
	            "0x0c0a Spanish - Spain (Modern Sort)",
	            "0x040a Spanish - Spain (Traditional Sort)",
	            "0x2c0a Spanish - Argentina",
	            "0x400a Spanish - Bolivia",
	            "0x340a Spanish - Chile",
	            "0x240a Spanish - Colombia",
	            "0x140a Spanish - Costa Rica",
	            "0x1c0a Spanish - Dominican Republic",
	            "0x300a Spanish - Ecuador",
	            "0x440a Spanish - El Salvador",
	            "0x100a Spanish - Guatemala",
	            "0x480a Spanish - Honduras",
	            "0x580a Spanish - Latin America",
	            "0x080a Spanish - Mexico",
	            "0x4c0a Spanish - Nicaragua",
	            "0x180a Spanish - Panama",
	            "0x3c0a Spanish - Paraguay",
	            "0x280a Spanish - Peru",
	            "0x500a Spanish - Puerto Rico",
	            "0x540a Spanish - United States",
	            "0x380a Spanish - Uruguay",
	            "0x200a Spanish - Venezuela",
	            "0x0430 Sutu",
	            "0x0441 Swahili",
	            "0x041d Swedish",
	            "0x081d Swedish - Finland",
	            "0x045a Syriac",
	            "0x0428 Tajik",
	            "0x045f Tamazight (Arabic)",
	            "0x085f Tamazight (Latin)",
	            "0x0449 Tamil",
	            "0x0444 Tatar",
	            "0x044a Telugu",
	            "0x041e Thai",
	            "0x0851 Tibetan - Bhutan",
	            "0x0451 Tibetan - People's Republic of China",
	            "0x0873 Tigrigna - Eritrea",
	            "0x0473 Tigrigna - Ethiopia",
	            "0x0431 Tsonga",
	            "0x0432 Tswana",
	            "0x041f Turkish",
	            "0x0442 Turkmen",
	            "0x0480 Uighur - China",
	            "0x0422 Ukrainian",
	            "0x0420 Urdu",
	            "0x0820 Urdu - India",
	            "0x0843 Uzbek (Cyrillic)",
	            "0x0443 Uzbek (Latin)",
	            "0x0433 Venda",
	            "0x042a Vietnamese",
	            "0x0452 Welsh",
	            "0x0488 Wolof",
	            "0x0434 Xhosa",
	            "0x0485 Yakut",
	            "0x0478 Yi",
	            "0x043d Yiddish",
	            "0x046a Yoruba",
	            "0x0435 Zulu",
	            "0x04ff HID (Human Interface Device)",
            };
        }

        #region fields

        Label lbTitle = new Label() { Text = "Title" };
        TextBox tbTitle = new TextBox2("");

        Label lbDefaultPage = new Label() { Text = "Default Page" };
        /// <summary>
        /// The DropDownList style limits the user to the items InitFileCombo loads, although
        /// ApplyValues reads this combo's Text rather than its SelectedItem.
        /// </summary>
        ComboBoxT<string> comboDefaultPage = new ComboBoxT<string>() { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbOutputFolder = new Label() { Text = "Output Folder" };
        TextBox tbOutputFolder = new TextBox2("");

        Label lbCHMFilename = new Label() { Text = "CHM Filename" };
        TextBox tbCHMFilename = new TextBox2("");

        Label lbLanguage = new Label() { Text = "Language" };
        ComboBoxT<string> comboLanguage = new ComboBoxT<string>() { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbCompatibilily = new Label() { Text = "Compatibility" };
        ComboBoxT<string> comboCompatibility = new ComboBoxT<string>() { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbErrorLogFile = new Label() { Text = "Error Log File" };
        TextBox tbErrorLogFile = new TextBox2("");

        Label lbStopWordsFile = new Label() { Text = "Stop Words File" };
        TextBox tbStopWordsFile = new TextBox2("");

        /// <summary>
        /// Left null here and built in the constructor, because the group box wraps a pane made
        /// from tbCompilerExePath and btnBrowse.
        /// </summary>
        GroupBox gbExePath = null;
        Button btnBrowse = new Button() { Text = "Browse...", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        TextBox tbCompilerExePath = new TextBox2("");

        CheckBox cbDeleteTempFiles = new CheckBox() { Text = "Delete temp files when finished" };
        CheckBox cbOverwriteExistingCHM = new CheckBox() { Text = "Overwrite CHM file if it exists" };
        CheckBox cbOpenAfterCompile = new CheckBox() { Text = "Open CHM file after compile" };

        CheckBox cbReplaceFontSizes = new CheckBox() { Text = "Replace Font Sizes" };

        Label lbAutoTOC = new Label() { Text = "Auto TOC" };
        /// <summary>
        /// Allows whole numbers from -1 to 9. InitFields assigns CHMOptions.AutoTOC to it, and the
        /// NumericUpDown rejects a value outside that range with ArgumentOutOfRangeException.
        /// </summary>
        NumericUpDown nudAutoTOC = new NumericUpDown() { DecimalPlaces = 0, Minimum = -1, Maximum = 9 };

        CheckBox cbAutoIndex = new CheckBox() { Text = "Auto compile index" };
        CheckBox cbBinaryTOC = new CheckBox() { Text = "Binary TOC" };
        CheckBox cbBinaryIndex = new CheckBox() { Text = "Binary index" };
        CheckBox cbFullTextSearch = new CheckBox() { Text = "Full text search" };
        CheckBox cbLogCompiledFilenames = new CheckBox() { Text = "Log Compiled Filenames" };
        CheckBox cbDisplayCompileNotes = new CheckBox() { Text = "Display Compile Notes" };
        CheckBox cbFlattenFolders = new CheckBox() { Text = "Flatten Folders" };
        CheckBox cbSupportEnhancedDecompilation = new CheckBox() { Text = "Support Enhanced Decompilation" };

        CheckBox cbWordVisible = new CheckBox() { Text = "Word Visible" };

        CheckBox cbCreateCSharpFile = new CheckBox() { Text = "Create C# file" };
        Label lbCSharpFilename = new Label() { Text = "C# Filename" };
        /// <summary>
        /// Starts disabled to match the unchecked cbCreateCSharpFile; the CheckedChanged handler in
        /// the constructor keeps both C# boxes in step with that checkbox afterwards.
        /// </summary>
        TextBox tbCSharpFilename = new TextBox2("") { Enabled = false };
        Label lbCSharpNamespace = new Label() { Text = "C# Namespace" };
        TextBox tbCSharpNamespace = new TextBox2("") { Enabled = false };

        Label lbFileLockedTimeoutSeconds = new Label() { Text = "File Locked Timeout (seconds)" };
        /// <summary>
        /// Minimum is decimal 5 with scale 1, which is 0.5 seconds. With three decimal places the
        /// control can hold millisecond steps such as 1.234.
        /// </summary>
        NumericUpDown nudFileLockedTimeoutSeconds = new NumericUpDown() { DecimalPlaces = 3, Minimum = new Decimal(5, 0, 0, false, 1), Maximum = 9999 };

        CheckBox cbOverrideHTags = new CheckBox() { Text = "Override H-Tags" };

        /// <summary>
        /// The items are fixed at h1 to h6, and InitFields selects the stored HTagSize string among
        /// them.
        /// </summary>
        ComboBoxT<string> comboHTagSize = new ComboBoxT<string>(new[] { "h1", "h2", "h3", "h4", "h5", "h6", })
        { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbMaxNestedHeader = new Label() { Text = "Max Nested Header" };

        ComboBoxT<string> comboMaxNestedHeader = new ComboBoxT<string>(new[] { "h1", "h2", "h3", "h4", "h5", "h6", })
        { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbBlankHeaders = new Label() { Text = "Blank Headers" };
        CheckBox cbBlankHeadersShowWarning = new CheckBox() { Text = "Show Warning" };
        /// <summary>
        /// Items are BlankHeader enum values shown by their Description attribute text, read by
        /// reflection: the member named by ToString is looked up and its first DescriptionAttribute
        /// is taken. Every BlankHeader member therefore needs that attribute, or indexing the empty
        /// attribute array throws when the item is displayed.
        /// </summary>
        ComboBoxT<BlankHeader> comboBlankHeaders = new ComboBoxT<BlankHeader>(e => ((System.ComponentModel.DescriptionAttribute) e.GetType().GetMember(e.ToString())[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true)[0]).Description)
        { DropDownStyle = ComboBoxStyle.DropDownList };

        Label lbKeywordsDelim = new Label() { Text = "Keywords Delim" };
        /// <summary>
        /// Unlike the other combos, no DropDownList style is set here. InitFields and ApplyValues
        /// both go through Text, and ApplyValues stores it untrimmed.
        /// </summary>
        ComboBoxT<string> comboKeywordsDelim = new ComboBoxT<string>(new[] { ";", ",", "|" });

        OpenFileDialog dialogOpenFile = null; // created as needed

        #endregion fields

        public OptionsPanel()
        {
            // Enum.GetValues returns the BlankHeader values ordered by their underlying numbers,
            // and that order becomes the item order.
            comboBlankHeaders.AddRange(Enum.GetValues(typeof(BlankHeader)).Cast<BlankHeader>().ToList(), false, false);

            comboLanguage.AddRange(GetLanguages(), false, false);
            comboCompatibility.AddRange(new[] { "1.1 or later", "1.0", }, false, false);
            // Preselects "1.1 or later" so the combo has a value even before InitFields replaces
            // it with the stored compatibility.
            comboCompatibility.SelectedIndex = 0;

            Pane pane1;
            {
                // General

                RCLayout layout = new RCLayout(2);
                pane1 = new Pane(layout);
                // Column 1 holds the input control of each label/control pair added below. Setting
                // expand, shrink and fillX to 1 there lets the inputs widen with the panel while
                // the labels in column 0 keep their size.
                layout.Col[1].expand = layout.Col[1].shrink = layout.Col[1].fillX = 1;
                pane1.add(lbTitle, tbTitle);
                pane1.add(lbDefaultPage, comboDefaultPage);
                pane1.add(lbOutputFolder, tbOutputFolder);
                pane1.add(lbCHMFilename, tbCHMFilename);
                pane1.add(lbLanguage, comboLanguage);
                pane1.add(lbErrorLogFile, tbErrorLogFile);
                pane1.add(lbStopWordsFile, tbStopWordsFile);
                pane1.add(lbCompatibilily, comboCompatibility);
                // The C# filename and namespace rows sit in this general grid, while the checkbox
                // that enables them is in the General Options group.
                pane1.add(lbCSharpFilename, tbCSharpFilename);
                pane1.add(lbCSharpNamespace, tbCSharpNamespace);
            }
            {
                // The text box and Browse button share one pane that is docked to fill the group
                // box.
                gbExePath = new GroupBox2(new Pane(0, tbCompilerExePath, btnBrowse) { Dock = DockStyle.Fill }, "HTML Help Workshop EXE path");
            }

            GroupBox paneCompileOpt;
            {
                // Compile Options

                Pane pane = new Pane(LayoutDirection.Vertical,
                    cbAutoIndex, cbFullTextSearch, cbBinaryIndex, cbBinaryTOC, cbLogCompiledFilenames, cbDisplayCompileNotes, cbFlattenFolders, cbSupportEnhancedDecompilation,
                    new Pane(lbAutoTOC, nudAutoTOC));
                // nudAutoTOC gets its own nested pane so its label stays beside it inside the
                // vertical list of checkboxes.
                paneCompileOpt = new GroupBox2(pane, "Compile Options");
            }

            GroupBox paneGeneralOpt;
            {
                // General Options
                Pane paneChecks = new Pane(new RCLayout(2));
                // Two checkbox columns are filled row by row, with each add call placing a left
                // and a right checkbox.
                paneChecks.add(cbDeleteTempFiles, cbWordVisible);
                paneChecks.add(cbOverwriteExistingCHM, cbCreateCSharpFile);
                paneChecks.add(cbOpenAfterCompile, cbReplaceFontSizes);

                Pane pane = new Pane(LayoutDirection.Vertical);
                pane.add(paneChecks);
                pane.add(new Pane(cbOverrideHTags, comboHTagSize));
                pane.add(new Pane(lbMaxNestedHeader, comboMaxNestedHeader));
                pane.add(new Pane(lbKeywordsDelim, comboKeywordsDelim));
                pane.add(new Pane(lbFileLockedTimeoutSeconds, nudFileLockedTimeoutSeconds));
                pane.add(new Pane(lbBlankHeaders, comboBlankHeaders, cbBlankHeadersShowWarning));
                paneGeneralOpt = new GroupBox2(pane, "General Options");
            }

            ScrollPane paneOpt;
            {
                Pane pane = new Pane(paneCompileOpt, paneGeneralOpt);
                paneOpt = new ScrollPane(pane, ScrollPane.SizeProperty.PreferredSize);
            }

            {
                // One column with overall insets of 10. All three areas fill the width, but only
                // paneOpt fills vertically and takes the row's expand and shrink. Extra or missing
                // height therefore goes to the scrolling options area, while the top two areas
                // keep their natural height.
                RCLayout layout = new RCLayout(1) { OverallInsets = new Insets(10) };
                layout.Col[0].expand = layout.Col[0].shrink = 1;
                layout[(object)pane1].fillX = 1;
                layout[(object)gbExePath].fillX = 1;
                layout[(object)paneOpt].fillX = 1;
                layout[(object)paneOpt].fillY = 1;
                layout[(object)paneOpt].expandRow = layout[(object)paneOpt].shrinkRow = 1;
                setLayout(layout);
                add(pane1);
                add(gbExePath);
                add(paneOpt);
            }

            btnBrowse.Click += new EventHandler(btnBrowse_Click);

            // This fires only when Checked actually changes. Because the boxes start disabled and
            // the checkbox unchecked, InitFields setting CreateCSharpFile to false leaves them
            // disabled, and setting it to true enables both.
            cbCreateCSharpFile.CheckedChanged += (_, __) =>
            {
                tbCSharpFilename.Enabled = cbCreateCSharpFile.Checked;
                tbCSharpNamespace.Enabled = cbCreateCSharpFile.Checked;
            };
        }

        /// <summary>
        /// Opens a file picker for the help compiler and writes the chosen path into
        /// tbCompilerExePath; cancelling the dialog leaves the text unchanged.
        /// </summary>
        void btnBrowse_Click(Object sender, EventArgs e)
        {
            try
            {
                // The dialog is built once and reused on later clicks, keeping its title, filter
                // and file-exists check.
                if (dialogOpenFile == null)
                {
                    dialogOpenFile = new OpenFileDialog();
                    dialogOpenFile.CheckFileExists = true;
                    dialogOpenFile.Title = "Find Compiler hhc.exe";
                    dialogOpenFile.Filter = "hhc.exe|hhc.exe|All Exe|*.exe";
                }

                // Starts browsing in the folder of the current path, trimming surrounding double
                // quotes first; for example, "C:\Tools\hhc.exe" in quotes gives C:\Tools.
                // Path.GetDirectoryName can throw on a malformed path, which the catch below
                // reports.
                if (!String.IsNullOrEmpty(tbCompilerExePath.Text))
                    dialogOpenFile.InitialDirectory = Path.GetDirectoryName(tbCompilerExePath.Text.Trim('"'));

                if (dialogOpenFile.ShowDialog(this) == DialogResult.OK)
                {
                    tbCompilerExePath.Text = dialogOpenFile.FileName;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the path handling or the dialog is shown to the user instead
                // of escaping the click handler.
                MessageBox2.ShowError(this, ex);
            }
        }

        /// <summary>
        /// Copies the controls' values into s and its CHMOptions, except the compiler path, which
        /// goes to SharedSettings.Default and so is shared rather than stored per Settings
        /// instance. Text fields are trimmed, apart from the keywords delimiter. Fixed-list combos
        /// supply SelectedItem, while the default page is taken from Text.
        /// </summary>
        public void ApplyValues(Settings s)
        {
            SharedSettings.Default.HHCExePath = tbCompilerExePath.Text;
            s.DeleteTempFiles = cbDeleteTempFiles.Checked;
            s.OpenAfterCompile = cbOpenAfterCompile.Checked;
            s.ReplaceFontSizes = cbReplaceFontSizes.Checked;
            s.OverwriteExistingCHM = cbOverwriteExistingCHM.Checked;
            s.OutputFolder = tbOutputFolder.Text.Trim();
            s.WordVisible = cbWordVisible.Checked;
            s.CreateCSharpFile = cbCreateCSharpFile.Checked;
            s.CSharpFilename = tbCSharpFilename.Text.Trim();
            s.CSharpNamespace = tbCSharpNamespace.Text.Trim();
            // Seconds become whole milliseconds, e.g. 2.5 gives 2500 and 0.5 gives 500; the decimal
            // product is exact. The largest value, 9999 s, gives 9,999,000, which fits in an int.
            s.HtmlFileLockedTimeoutMillis = (int) (nudFileLockedTimeoutSeconds.Value * 1000);
            s.OverrideHTags = cbOverrideHTags.Checked;
            s.HTagSize = comboHTagSize.SelectedItem;
            s.MaxNestedHeader = comboMaxNestedHeader.SelectedItem;
            s.ShowBlankHeadersWarning = cbBlankHeadersShowWarning.Checked;
            s.BlankHeaders = comboBlankHeaders.SelectedItem;
            s.KeywordsDelim = comboKeywordsDelim.Text;

            CHMOptions o = s.CHMOptions;
            // The trimmed Text of the default-page combo; the empty first item that InitFileCombo
            // adds yields an empty DefaultTopic.
            o.DefaultTopic = comboDefaultPage.Text.Trim();
            o.Title = tbTitle.Text.Trim();
            o.CompiledFile = tbCHMFilename.Text.Trim();
            o.Language = comboLanguage.SelectedItem;
            o.Compatibility = comboCompatibility.SelectedItem;
            o.ErrorLogFile = tbErrorLogFile.Text.Trim();
            o.FullTextSearchStopListFile = tbStopWordsFile.Text.Trim();
            o.BinaryIndex = cbBinaryIndex.Checked;
            o.BinaryTOC = cbBinaryTOC.Checked;
            o.FullTextSearch = cbFullTextSearch.Checked;
            o.AutoIndex = cbAutoIndex.Checked;
            // The control only holds whole numbers, so the conversion is exact; for example, -1
            // gives -1.
            o.AutoTOC = Convert.ToInt32(nudAutoTOC.Value);
            // The Log Compiled Filenames checkbox maps to DisplayCompileProgress, and InitFields
            // maps it back the same way.
            o.DisplayCompileProgress = cbLogCompiledFilenames.Checked;
            o.DisplayCompileNotes = cbDisplayCompileNotes.Checked;
            o.Flat = cbFlattenFolders.Checked;
            o.SupportEnhancedDecompilation = cbSupportEnhancedDecompilation.Checked;
        }

        /// <summary>
        /// Loads s, its CHMOptions and the shared compiler path into the controls, then rebuilds
        /// the default-page list from allFiles. A NumericUpDown's Value setter throws
        /// ArgumentOutOfRangeException outside its range, so the timeout must lie between 500 and
        /// 9,999,000 ms and AutoTOC between -1 and 9.
        /// </summary>
        public void InitFields(Settings s, List<string> allFiles)
        {
            tbOutputFolder.Text = s.OutputFolder;
            tbCompilerExePath.Text = SharedSettings.Default.HHCExePath;
            cbDeleteTempFiles.Checked = s.DeleteTempFiles;
            cbOpenAfterCompile.Checked = s.OpenAfterCompile;
            cbReplaceFontSizes.Checked = s.ReplaceFontSizes;
            cbOverwriteExistingCHM.Checked = s.OverwriteExistingCHM;
            cbWordVisible.Checked = s.WordVisible;
            cbCreateCSharpFile.Checked = s.CreateCSharpFile;
            tbCSharpFilename.Text = s.CSharpFilename;
            tbCSharpNamespace.Text = s.CSharpNamespace;
            // Milliseconds become seconds through double division; for example, 2500 gives 2.5 and
            // 1234 gives 1.234.
            nudFileLockedTimeoutSeconds.Value = Convert.ToDecimal(s.HtmlFileLockedTimeoutMillis / 1000.0);
            cbOverrideHTags.Checked = s.OverrideHTags;
            comboHTagSize.SelectedItem = s.HTagSize;
            comboMaxNestedHeader.SelectedItem = s.MaxNestedHeader;
            cbBlankHeadersShowWarning.Checked = s.ShowBlankHeadersWarning;
            comboBlankHeaders.SelectedItem = s.BlankHeaders;
            comboKeywordsDelim.Text = s.KeywordsDelim;

            CHMOptions o = s.CHMOptions;
            tbTitle.Text = o.Title;
            tbCHMFilename.Text = o.CompiledFile;
            comboLanguage.SelectedItem = o.Language;
            comboCompatibility.SelectedItem = o.Compatibility;
            tbErrorLogFile.Text = o.ErrorLogFile;
            tbStopWordsFile.Text = o.FullTextSearchStopListFile;
            cbBinaryIndex.Checked = o.BinaryIndex;
            cbBinaryTOC.Checked = o.BinaryTOC;
            cbFullTextSearch.Checked = o.FullTextSearch;
            cbAutoIndex.Checked = o.AutoIndex;
            nudAutoTOC.Value = o.AutoTOC;
            cbLogCompiledFilenames.Checked = o.DisplayCompileProgress;
            cbDisplayCompileNotes.Checked = o.DisplayCompileNotes;
            cbFlattenFolders.Checked = o.Flat;
            cbSupportEnhancedDecompilation.Checked = o.SupportEnhancedDecompilation;

            // Done last, so the default-page combo is rebuilt from the file list with the stored
            // topic included.
            InitFileCombo(comboDefaultPage, o.DefaultTopic, allFiles);
        }

        /// <summary>
        /// Refills combo with a leading empty item followed by the sorted bare file names of
        /// filenames plus the current default. Worked case: filenames {C:\a\Index.htm, "",
        /// b\page.htm, c\index.htm} with current index.htm reduce to {Index.htm, page.htm,
        /// index.htm}. The case-insensitive RemoveAll drops both index names, the current name is
        /// added back once in its own casing, and sorting gives the items "", index.htm, page.htm.
        /// </summary>
        public static void InitFileCombo(ComboBoxT<string> combo, string currentDefaultFile, List<string> filenames)
        {
            combo.Clear();
            List<string> filenames2 = new List<string>();
            foreach (string s in filenames)
            {
                // Null or empty entries are skipped, so they add no blank item beyond the one
                // added below.
                if (String.IsNullOrEmpty(s))
                    continue;
                filenames2.Add(Path.GetFileName(s));
            }

            // Removes every case-insensitive match of the current default so that it appears only
            // once after being re-added. Other repeated names, such as the same file name in two
            // folders, stay repeated.
            int count = filenames2.RemoveAll(s => String.Compare(s, currentDefaultFile, true) == 0);

            // The current default is added even when no file in the list has that name, so a
            // stored topic stays selectable. An empty default adds nothing and leaves the leading
            // empty item to stand for it.
            if (!String.IsNullOrEmpty(currentDefaultFile))
                filenames2.Add(currentDefaultFile);
            // List.Sort uses the default string comparer, which is culture-sensitive.
            filenames2.Sort();
            // The empty item goes first, outside the sort, letting the user choose no default
            // page.
            combo.Add("");
            combo.AddRange(filenames2, false, false);
            combo.Text = currentDefaultFile;
            combo.SelectedItem = currentDefaultFile;
        }

        /// <summary>
        /// Base disposal runs first, then the lazily created file dialog is released. The dialog is
        /// a component that was never added to the panel's controls, so the base call does not
        /// dispose it. Clearing the field stops a second Dispose call from touching the dialog
        /// again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (dialogOpenFile != null)
                {
                    dialogOpenFile.Dispose();
                    dialogOpenFile = null;
                }
            }
        }
    }
}
