/*
 * Edits five encoding settings (HTML read, HTML write, HHC, HHK and HHP), each shown as a label
 * and an EncodingComboBox on one row of a two-column layout. InitFields copies the values from a
 * Settings object into the combos, and ApplyValues writes each combo's CodePage back. A caller
 * loads with InitFields, lets the user edit, then commits with ApplyValues.
 */
using System.Text;

using System.Windows.Forms;

using Quarelix.Core.UI;
using Quarelix.Core.Win32;
using Quarelix.Core.Utils;

using Quarelix.NüHelp.CHM;

namespace Quarelix.NüHelp
{
    public class EncodingsPanel : Pane
    {
        Label lbHtmlReadEncoding = new Label() { Text = "Html Files Read Encoding" };
        EncodingComboBox comboHtmlReadEncoding = new EncodingComboBox(true);
        Label lbHtmlWriteEncoding = new Label() { Text = "Html Files Write Encoding" };
        EncodingComboBox comboHtmlWriteEncoding = new EncodingComboBox(true);
        Label lbHHCEncoding = new Label() { Text = "HHC Encoding" },
            lbHHKEncoding = new Label() { Text = "HHK Encoding" },
            lbHHPEncoding = new Label() { Text = "HHP Encoding" };
        EncodingComboBox comboHHCEncoding = new EncodingComboBox(true),
            comboHHKEncoding = new EncodingComboBox(true),
            comboHHPEncoding = new EncodingComboBox(true);

        public EncodingsPanel()
        {
            // Column 1 holds the combo boxes, so the expand, shrink and fillX settings on it apply
            // to the combos rather than to the labels.
            RCLayout rc = new RCLayout(2);
            rc.OverallInsets = new Insets(10);
            rc.Col[1].expand = 1;
            rc.Col[1].shrink = 1;
            rc.Col[1].fillX = 1;
            setLayout(rc);

            // Each add call places one label and its combo, so the rows appear in this order: HTML
            // read, HTML write, HHC, HHK, HHP.
            add(lbHtmlReadEncoding, comboHtmlReadEncoding);
            add(lbHtmlWriteEncoding, comboHtmlWriteEncoding);
            add(lbHHCEncoding, comboHHCEncoding);
            add(lbHHKEncoding, comboHHKEncoding);
            add(lbHHPEncoding, comboHHPEncoding);
        }
        public void InitFields(Settings s)
        {
            comboHHCEncoding.SelectedItem = s.HHCEncoding;
            comboHHKEncoding.SelectedItem = s.HHKEncoding;
            comboHHPEncoding.SelectedItem = s.HHPEncoding;
            comboHtmlReadEncoding.SelectedItem = s.HtmlFilesReadEncoding;
            comboHtmlWriteEncoding.SelectedItem = s.HtmlFilesWriteEncoding;
        }
        public void ApplyValues(Settings s)
        {
            // Values are read back through CodePage, while InitFields writes through SelectedItem;
            // a change to one side of this pair must keep the other in step.
            s.HHCEncoding = comboHHCEncoding.CodePage;
            s.HHKEncoding = comboHHKEncoding.CodePage;
            s.HHPEncoding = comboHHPEncoding.CodePage;

            s.HtmlFilesReadEncoding = comboHtmlReadEncoding.CodePage;
            s.HtmlFilesWriteEncoding = comboHtmlWriteEncoding.CodePage;
        }
    }
}
