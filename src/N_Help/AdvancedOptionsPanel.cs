/*
 * Builds the settings page for extra CHM compile steps and shows it as a single column of three
 * blocks: text appended to the hhp file, a pre-compile process with its arguments, and an output
 * tokens file with its format options. InitFields copies a Settings object into the controls, and
 * ApplyValues copies the controls back. The Settings overload of ApplyValues writes
 * CHMOptions.HHPAppendText and then calls the AdvancedOptions overload for everything else. The
 * Preview button fills a throwaway AdvancedOptions from the current controls, renders two sample
 * nodes through CHMDocument.TokensToString and shows the result read-only, so previewing never
 * changes the Settings being edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing.Design;
using Quarelix.Core.Utils;
using Quarelix.Core.UI;
using Quarelix.Core.IO;
using Quarelix.NüHelp.CHM;
using Path = System.IO.Path;

namespace Quarelix.NüHelp
{
  public class AdvancedOptionsPanel : Pane
  {
    /// <summary>
    /// Tooltip texts for the controls that need long explanations; shorter tips are passed inline
    /// in the constructor.
    /// </summary>
    private static readonly string tipHHPAppendText = "This text is appended to the hhp file just before hhc.exe is called to compile.\r\n"
      + "The appended text may contain additional sections, such as \"[ALIAS]\", \"[MAP]\", \r\n"
      + "\"[TEXT POPUPS]\", \"[INFOTYPES]\" and \"[SUBSETS]\"";

    private static readonly string tipPrecompileProcess = "This process is called just before the the hhc.exe is invoked.\r\n"
      + "It can be useful to process any files that are part of the HHP Append Text.";

    private static readonly string tipPrecompileArgs = "The arguments passed to the pre-compile process executable.";

    private static readonly string tipTokenFile = "If specified, a text file will be created (or overwritten) that contains\r\n"
      + "a delimited list of the tokens values.  Each line of the text file\r\n"
      + "will contain tokens from a [CHM ...] header defined in the Word document.\r\n"
      + "E.g. C:\\temp\\tokens.txt\r\n";

    private static readonly string tipTokens = "A list of Tokens, separated by a split character, to output to the Token File.\r\n"
      + "Literals can also be included, surrounded by quotation marks.\r\n\r\n"
      + "E.g. Level, Title, \" = \", Local, TopicId, AliasName, etc.\r\n\r\n"
      + "Level/Title/Local are built-in.\r\n"
      + "TopicId/AliasName would have to exist in the [CHM ... ] header text in the Word doc.\r\n\r\n"
      + "Built-in special tokens:\r\n"
      + "  Level (depth of node)\r\n"
      + "  Title (header title)\r\n"
      + "  Local (html filename no path)\r\n"
      + "  Anchors (a row is added for each bookmark in the node*)\r\n"
      + "  IndexEntries (a row is added for each index entry in the node*)\r\n"
      + "  IndexEntries.<prop> (same as above, except use the index's <prop>** value)\r\n\r\n"
      + "*using these special tokens turns the node:row relationship from 1:1 to 1:n where n is\r\n"
      + "the maximum of (1, #Anchors, #IndexEntries).  There will always be at least one row.\r\n\r\n"
      + "**<prop> can be one of: Name, DisplayName, UncleanName, Text, SeeAlso, Bookmark,\r\n"
      + "Categories, or any of the attribute names defined in the index curly brackets.\r\n";

    private static readonly string tipQuoteMode = "Normal means only use quotation characters if needed.  They are needed if\r\n"
      + "the value contains a newline, quotation or delimter character.\r\n\r\n"
      + "Always means use quotation characters around all values.  E.g. \"1\",\"2\"\r\n\r\n"
      + "Never means never use quotation characters.\r\n\r\n"
      + "NormalNeverLiterals is same as Normal, except literal tokens are never\r\n"
      + "quoted.";

    /// <summary>
    /// Owns every tooltip registered below; it is disposed and set to null in Dispose.
    /// </summary>
    Quarelix.Core.UI.ToolTips tips = new ToolTips();

    GroupBox2 gbHHPAppendText = null;
    RichTextBoxControl tbHHPAppendText = new RichTextBoxControl("", "") { Multiline = true };

    Label lbPrecompileProcess = new Label() { Text = "Pre-compile process" };
    TextBox tbPrecompileProcess = new TextBox();

    Label lbPrecompileProcessArgs = new Label() { Text = "Process Arguments" };
    TextBox tbPrecompileProcessArgs = new TextBox();

    GroupBox gbOutput = null;

    Label lbTokensFile = new Label() { Text = "Filename" };
    TextBox tbTokensFile = new TextBox();

    Label lbTokens = new Label() { Text = "Tokens" };
    TextBox tbTokens = new TextBox();

    Label lbTokenSplitChar = new Label() { Text = "Token Split Char" };
    ComboBox comboTokenSplitChar = new ComboBox2(new string[] { ",", "|", "~" });

    Label lbTokenLiteralChar = new Label() { Text = "Token Literal Char" };
    ComboBox comboTokenLiteralChar = new ComboBox2('\"', '\'');

    Label lbOutputEncoding = new Label() { Text = "Encoding" };
    EncodingComboBox comboOutputEncoding = new EncodingComboBox(false);

    Label lbOutputDelim = new Label() { Text = "Delim" };
    ComboBox comboOutputDelim = new ComboBox2(new string[] { ",", "|", "<tab>", "<space>", "<none>" });

    Label lbOutputNewline = new Label() { Text = "Newline" };
    /// <summary>
    /// These entries are the escape text itself, a backslash followed by n, not real newline
    /// characters; ApplyValues stores them in that form.
    /// </summary>
    ComboBox comboOutputNewline = new ComboBox2(new string[] { "\\n", "\\r\\n" });

    Label lbOutputQuoteChar = new Label() { Text = "Quote Char" };
    ComboBox comboOutputQuoteChar = new ComboBox2('\"', '\'');

    Label lbQuoteMode = new Label() { Text = "Quote Mode" };
    /// <summary>
    /// DropDownList lets the user pick only from the list, which the constructor fills with every
    /// QuoteMode value.
    /// </summary>
    ComboBoxT<QuoteMode> comboQuoteMode = new ComboBoxT<QuoteMode>() { DropDownStyle = ComboBoxStyle.DropDownList };

    CheckBox cbOutputHeaderRow = new CheckBox() { Text = "Header Row" };
    CheckBox cbIncludeEmptyRows = new CheckBox() { Text = "Include Empty Rows" };

    Button btnPreview = new Button() { Text = "Preview..." };

    public AdvancedOptionsPanel()
    {
      comboQuoteMode.AddRange(Enum.GetValues(typeof(QuoteMode)).Cast<QuoteMode>().ToList(), false, false);

      // The group box wraps the append-text editor, and the tooltip is attached to the box rather
      // than the editor.
      gbHHPAppendText = new GroupBox2(tbHHPAppendText, "HHP Append Text");
      tips.Add(gbHHPAppendText, tipHHPAppendText, true);
      tips.Add(tbPrecompileProcess, tipPrecompileProcess, true);
      tips.Add(tbPrecompileProcessArgs, tipPrecompileArgs, true);
      tips.Add(tbTokensFile, tipTokenFile, true);
      tips.Add(tbTokens, tipTokens, true);
      tips.Add(comboOutputEncoding, "The encoding the output text file is saved.", true);
      tips.Add(comboOutputDelim, "The character used in the output file to delimit the columns.", true);
      tips.Add(comboOutputNewline, "The newline character to use in the output file.\nTypically Windows uses \\r\\n", true);
      tips.Add(comboOutputQuoteChar, "The character to use if a value contains a reserved character.", true);
      tips.Add(comboQuoteMode, tipQuoteMode, true);
      tips.Add(cbIncludeEmptyRows, "An option to include rows that have no associated token values.", true);
      tips.Add(comboTokenSplitChar, "The character you want to use to split the tokens above.", true);
      tips.Add(comboTokenLiteralChar, "The character used to determine to treat a token as a literal string.", true);
      tips.Add(cbOutputHeaderRow, "Output the tokens specified at the top of the file.", true);
      tips.Add(btnPreview, "Preview how the token file will look.", true);

      // Two columns: labels in column 0 keep their width, while column 1 expands, shrinks and
      // fills horizontally so the text boxes stretch with the panel.
      RCLayout rcLayout0 = new RCLayout(2);
      rcLayout0.Col[1].expand = 1.0; rcLayout0.Col[1].shrink = 1.0; rcLayout0.Col[1].fillX = 1.0;
      Pane panelProcess = new Pane(rcLayout0);
      panelProcess.add(lbPrecompileProcess, tbPrecompileProcess);
      panelProcess.add(lbPrecompileProcessArgs, tbPrecompileProcessArgs);

      RCLayout rcLayout = new RCLayout(2);
      rcLayout.Col[1].expand = 1.0; rcLayout.Col[1].shrink = 1.0; rcLayout.Col[1].fillX = 1.0;
      Pane panelEverything = new Pane(rcLayout);
      panelEverything.add(lbTokensFile, tbTokensFile);
      panelEverything.add(lbOutputEncoding, comboOutputEncoding);

      // A four-column grid of two rows; the empty Panel fills the last cell of the first row so
      // the second row's checkboxes and button stay aligned under the first row's columns.
      Pane panelMisc = new Pane(new RCLayout(4));
      panelMisc.add(new Pane(lbOutputDelim, comboOutputDelim),
                    new Pane(lbOutputQuoteChar, comboOutputQuoteChar),
                    new Pane(lbQuoteMode, comboQuoteMode),
                    new Panel());

      panelMisc.add(new Pane(lbOutputNewline, comboOutputNewline),
                    cbOutputHeaderRow,
                    cbIncludeEmptyRows,
                    btnPreview);

      // gbOutput briefly holds this inner "More Options" box until it is placed into
      // panelEverything; it is then reassigned to the outer box, which the layout rules and add
      // calls below refer to.
      gbOutput = new GroupBox2(panelMisc, "More Options");

      // An empty Panel takes the label column so the inner box lines up with the text boxes above
      // it.
      panelEverything.add(new Panel(), gbOutput);
      panelEverything.add(lbTokens, tbTokens);
      // Same alignment trick for the split and literal character row under the Tokens box.
      panelEverything.add(new Panel(), new Pane(lbTokenSplitChar, comboTokenSplitChar, lbTokenLiteralChar, comboTokenLiteralChar));

      gbOutput = new GroupBox2(panelEverything, "Output Tokens File");

      // One column: the process rows fill horizontally, and the tokens-file group fills both ways
      // and takes the remaining space.
      RCLayout layout = new RCLayout(1);
      layout[panelProcess].fillX = 1.0;
      layout[gbOutput].fillX = 1.0;
      layout[gbOutput].fillY = 1.0;

      setLayout(layout);

      layout.esf(gbHHPAppendText);

      // The order of these add calls sets the top-to-bottom order of the three blocks.
      add(new Control[] { gbHHPAppendText });
      add(new Control[] { panelProcess });
      add(new Control[] { gbOutput });

      btnPreview.Click += delegate(object param0, EventArgs param1)
      {
        // Two sample nodes at levels 1 and 2 give the preview a nested structure without a real
        // document.
        List<CHMNode> allNodes = new List<CHMNode>();
        allNodes.Add(CreateNode(1, "a.html", "Topic A"));
        allNodes.Add(CreateNode(2, "b.html", "Topic B"));

        AdvancedOptions ao = new AdvancedOptions();
        // This uses the AdvancedOptions overload, so the panel's Settings and the HHP append text
        // are left untouched.
        ApplyValues(ao);

        string txt = CHMDocument.TokensToString(ao, allNodes);

        // The preview text box gets a second string of filler characters; the dialog shows only an
        // OK button.
        Dialog<RichTextBoxControl> dlg = new Dialog<RichTextBoxControl>(new RichTextBoxControl(txt, "012345679012345679012345679012345679012345679012345679\n\n\n\n\n") { ReadOnly = true }, MessageBoxButtons.OK, false, false);
        // Ties the dialog to whichever form hosts this panel.
        dlg.Owner = FindForm();
        dlg.Text = "Preview Tokens File";
        dlg.ShowDialog();
        // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
        // explicitly.
        dlg.Dispose();
      };
    }

    /// <summary>
    /// Builds a sample node whose tokens and entries are derived from the level. For example, level
    /// 2 gives the anchor "bookmark2" and one index entry with bookmark "_bm2", categories "cat2"
    /// and text "index2", so the Anchors and IndexEntries tokens have data to show.
    /// </summary>
    private static CHMNode CreateNode(int Level, string Local, string Name)
    {
      CHMNode node = new CHMNode();
      node.Tokens["Level"] = Level;
      node.Tokens["Local"] = Local;
      node.Tokens["Name"] = Name;
      node.Anchors.Add(new CHMAnchor() { Anchor = "bookmark" + Level });
      node.IndexEntries.Add(new CHMIndexEntry() { Bookmark = "_bm" + Level, Categories = "cat" + Level, Text = "index" + Level });
      return node;
    }

    /// <summary>
    /// Reads HHPAppendText from CHMOptions and every other field from AdvancedOptions; it must run
    /// before ApplyValues, or the empty controls would overwrite the stored values.
    /// </summary>
    public void InitFields(Settings s)
    {
      CHMOptions chmOptions = s.CHMOptions;
      tbHHPAppendText.Text = chmOptions.HHPAppendText;

      AdvancedOptions ao = s.AdvancedOptions;
      tbPrecompileProcess.Text = ao.PrecompileProcess;
      tbPrecompileProcessArgs.Text = ao.PrecompileProcessArguments;
      tbTokensFile.Text = ao.OutputTokensFilename;
      tbTokens.Text = ao.OutputTokens;
      // The encoding is selected by passing the code page as SelectedItem; ApplyValues reads it
      // back through the CodePage property.
      comboOutputEncoding.SelectedItem = ao.OutputEncodingCodePage;
      comboOutputDelim.Text = ao.OutputDelimChar;
      comboOutputNewline.Text = ao.OutputNewline;
      comboOutputQuoteChar.Text = ao.OutputQuoteChar;
      comboQuoteMode.SelectedItem = ao.QuoteMode;
      cbIncludeEmptyRows.Checked = ao.IncludeEmptyRows;
      cbOutputHeaderRow.Checked = ao.OutputHeaderRow;
      comboTokenSplitChar.Text = ao.TokenSplitChar;
      comboTokenLiteralChar.Text = ao.TokenLiteralChar;
    }

    /// <summary>
    /// Writes the append text into CHMOptions first, then delegates the rest to the AdvancedOptions
    /// overload.
    /// </summary>
    public void ApplyValues(Settings s)
    {
      CHMOptions chmOptions = s.CHMOptions;
      chmOptions.HHPAppendText = tbHHPAppendText.Text;
      ApplyValues(s.AdvancedOptions);
    }

    /// <summary>
    /// Shared by the Settings overload and the preview handler; it writes every field except
    /// HHPAppendText, which lives in CHMOptions.
    /// </summary>
    public void ApplyValues(AdvancedOptions ao)
    {
      ao.PrecompileProcess = tbPrecompileProcess.Text;
      ao.PrecompileProcessArguments = tbPrecompileProcessArgs.Text;
      ao.OutputTokensFilename = tbTokensFile.Text;
      ao.OutputTokens = tbTokens.Text;
      ao.OutputEncodingCodePage = comboOutputEncoding.CodePage;
      ao.OutputDelimChar = comboOutputDelim.Text;
      ao.OutputNewline = comboOutputNewline.Text;
      ao.OutputQuoteChar = comboOutputQuoteChar.Text;
      // SelectedItem on ComboBoxT is typed as QuoteMode, so it is assigned without a cast.
      ao.QuoteMode = comboQuoteMode.SelectedItem;
      ao.OutputHeaderRow = cbOutputHeaderRow.Checked;
      ao.IncludeEmptyRows = cbIncludeEmptyRows.Checked;
      ao.TokenSplitChar = comboTokenSplitChar.Text;
      ao.TokenLiteralChar = comboTokenLiteralChar.Text;
    }

    /// <summary>
    /// The base controls are released first, then the tooltips; the null check makes a second
    /// Dispose call do nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
      {
        if (tips != null)
        {
          tips.Dispose();
          tips = null;
        }
      }
    }
  }
}
