/*
 * Feeds Settings into OptionsDialog through InitFields and reads them back through ApplyValues
 * into a new Settings, one test per tab, so a field that a tab loses or alters fails its test.
 * Other tests drive the shown dialog as a user would: controls are found through Ui.All by type,
 * text or parent, clicked with PerformClick, and Application.DoEvents lets the form handle pending
 * messages. Ui.Answer is called before each click that raises a prompt, with the reply that prompt
 * should get.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quarelix.Core.UI;
using Quarelix.NüHelp;
using Quarelix.NüHelp.CHM;
using Xunit;

namespace NuHelp.Tests
{
    /// <summary>
    /// The options dialog as the main window joins it: InitFields with the settings of an
    /// output, then ApplyValues into the settings that the compile reads.
    /// </summary>
    public class OptionsDialogTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test and calls Dispose after it, so each test has
        /// its own dialog and a freshly emptied "options" folder.
        /// </summary>
        readonly OptionsDialog dialog = new OptionsDialog();
        readonly Batch b = new Batch("options");
        /// <summary>
        /// The topic files offered to the dialog; Two.html is the one picked as default topic.
        /// </summary>
        readonly List<string> files = new List<string> { "One.html", "Two.html" };

        public void Dispose()
        {
            dialog.Dispose();
        }

        /// <summary>
        /// Settings with the fonts that this machine has, so that they come back as they went in.
        /// </summary>
        Settings Start()
        {
            Settings s = Settings.Load(Path.Combine(b.Dir, "start.ini"));
            s.CHMOptions.TOCFont = new CHMFont() { FamilyName = "DejaVu Sans", Size = 12 };
            s.CHMOptions.IndexFont = new CHMFont() { FamilyName = "DejaVu Sans", Size = 10 };
            return s;
        }

        /// <summary>
        /// The settings go into the dialog and come out into new settings.
        /// </summary>
        Settings RoundTrip(Settings s)
        {
            dialog.InitFields(s, files);
            dialog.Show();
            // The dialog is shown and its pending messages handled before ApplyValues reads the
            // controls.
            Application.DoEvents();
            // A new, empty Settings as target, so a value that comes back can only have travelled
            // through the dialog.
            Settings t = new Settings();
            dialog.ApplyValues(t);
            return t;
        }

        void SelectTab(string text)
        {
            // Single throws unless the dialog holds exactly one TabControl and exactly one page
            // with this text.
            TabControl tabs = Ui.All(dialog).OfType<TabControl>().Single();
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == text);
            Application.DoEvents();
        }

        [Fact]
        public void OptionsTab()
        {
            Settings s = Start();
            s.CHMOptions.Title = "My Help";
            s.CHMOptions.DefaultTopic = "Two.html";
            s.CHMOptions.CompiledFile = "out/help.chm";
            s.MaxNestedHeader = "h5";
            s.BlankHeaders = BlankHeader.HideInTOCNotLinked;
            s.DeleteTempFiles = false;
            s.HtmlFileLockedTimeoutMillis = 2500;
            // Language is stored and compared as a whole string, code and name together.
            s.CHMOptions.Language = "0x047a Mapudungun";
            Settings t = RoundTrip(s);
            Assert.Equal(("My Help", "Two.html", "out/help.chm"), (t.CHMOptions.Title, t.CHMOptions.DefaultTopic, t.CHMOptions.CompiledFile));
            Assert.Equal(("h5", BlankHeader.HideInTOCNotLinked, false, 2500), (t.MaxNestedHeader, t.BlankHeaders, t.DeleteTempFiles, t.HtmlFileLockedTimeoutMillis));
            Assert.Equal("0x047a Mapudungun", t.CHMOptions.Language);
        }

        [Fact]
        public void HtmlTab()
        {
            Settings s = Start();
            s.HtmlHeader = "<p>top</p>";
            s.HtmlFooterLastPage = "<p>the end</p>";
            s.HtmlBodyOpenTag = "<body class='x'>";
            s.UseMiddleHeaderFooterAlways = false;
            Settings t = RoundTrip(s);
            Assert.Equal(("<p>top</p>", "<p>the end</p>", "<body class='x'>", false), (t.HtmlHeader, t.HtmlFooterLastPage, t.HtmlBodyOpenTag, t.UseMiddleHeaderFooterAlways));
        }

        [Fact]
        public void FontsAndStylesTab()
        {
            Settings s = Start();
            s.CHMOptions.DefaultFont = new CHMFont() { FamilyName = "DejaVu Serif", Size = 9, CharSet = 204 };
            s.CHMOptions.TOCForegroundColor = "0x0000FF";
            s.CHMOptions.TOCTreeViewStyles = 0x27;
            s.CHMOptions.TOCWindowExStyles = 0x200;
            CHMOptions o = RoundTrip(s).CHMOptions;
            // CHMFont.ToString gives family, size and character set; the TOC font from Start comes
            // back with character set 0, since none was set.
            Assert.Equal("DejaVu Serif,9,204", o.DefaultFont.ToString());
            Assert.Equal("DejaVu Sans,12,0", o.TOCFont.ToString());
            Assert.Equal(("0x0000FF", 0x27, 0x200), (o.TOCForegroundColor, o.TOCTreeViewStyles, o.TOCWindowExStyles));
        }

        [Fact]
        public void EncodingsTab()
        {
            Settings s = Start();
            s.HHCEncoding = 65001;
            s.HHPEncoding = 1251;
            s.HtmlFilesReadEncoding = 1252;
            Settings t = RoundTrip(s);
            // HHKEncoding and HtmlFilesWriteEncoding were not set on s, and come back as 1252 and
            // -1.
            Assert.Equal((65001, 1252, 1251, 1252, -1), (t.HHCEncoding, t.HHKEncoding, t.HHPEncoding, t.HtmlFilesReadEncoding, t.HtmlFilesWriteEncoding));
        }

        [Fact]
        public void ExtraFilesTab()
        {
            Settings s = Start();
            s.ExtraFiles.Add("/tmp/style.css");
            s.CHMOptions.MergeFiles.Add("other.chm");
            Settings t = RoundTrip(s);
            Assert.Equal(new[] { "/tmp/style.css" }, t.ExtraFiles);
            Assert.Equal(new[] { "other.chm" }, t.CHMOptions.MergeFiles);
        }

        [Fact]
        public void WindowsTabAddsAWindowAndMakesItTheDefault()
        {
            Settings s = Start();
            // The window is compared through ToString, so every field that ToString writes, the
            // partly filled bounds included, must survive the round trip.
            s.CHMOptions.Windows.Add(new CHMWindow() { Name = "main", TitleBarText = "Help", DefaultTab = 2, WindowBounds = new Quarelix.NüHelp.CHM.RECT() { X = 5, Width = 400 } });
            s.CHMOptions.DefaultWindow = "main";
            Assert.Equal(s.CHMOptions.Windows[0].ToString(), RoundTrip(s).CHMOptions.Windows[0].ToString());

            SelectTab("Windows");
            // The grandparent test picks the Windows tab's Add button from the dialog's other Add
            // buttons; the window it adds comes out named main2, after main, which keeps its
            // DefaultTab of 2.
            Button add = Ui.All(dialog).OfType<Button>().Single(x => x.Text == "Add" && x.Parent.Parent is WindowsPanel);
            add.PerformClick();
            ComboBoxT<string> defaultWindow = Ui.All(dialog).OfType<ComboBoxT<string>>().Single(x => x.Parent.Parent is WindowsPanel);
            defaultWindow.SelectedItem = "main2";
            Settings t = new Settings();
            dialog.ApplyValues(t);

            Assert.Equal(new[] { "main", "main2" }, t.CHMOptions.Windows.Select(w => w.Name));
            Assert.Equal("main2", t.CHMOptions.DefaultWindow);
            Assert.Equal(2, t.CHMOptions.Windows[0].DefaultTab);

            // The windows reach the compile's project file.
            t.OutputFolder = b.Out;
            t.DeleteTempFiles = false;
            b.Doc("a.html", "<h1>One</h1>");
            // The compile runs with t itself rather than through Batch.Run, so the project file
            // shows the windows as the dialog wrote them: the default window line, and each window
            // with its title in quotes, empty for main2.
            NüHelpMain.Execute(ProjectList.Parse(new[] { "-Path:" + b.Dir, "-File:a.html" }), t);
            string hhp = b.Read("a.hhp");
            Assert.Contains("Default Window=main2", hhp);
            Assert.Contains("main=\"Help\"", hhp);
            Assert.Contains("main2=\"\"", hhp);
        }

        ToolStripMenuItem FileMenu(string text)
        {
            // Items[0] is taken as the File menu; ampersands are dropped because they only mark
            // access keys.
            return ((ToolStripMenuItem)dialog.MainMenuStrip.Items[0]).DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.Text.Replace("&", "") == text);
        }

        TextBox TitleBox()
        {
            // The first text box showing the current title; this assumes no earlier box holds the
            // same text.
            return Ui.All(dialog).OfType<TextBox>().First(x => x.Text == dialog.Current.CHMOptions.Title);
        }

        [Fact]
        public void SaveAsWritesANewFileThatOpenBringsBack()
        {
            Settings s = Start();
            s.CHMOptions.Title = "Saved Title";
            s.HHKEncoding = 65001;
            dialog.InitFields(s, files);
            dialog.Show();
            string saved = Path.Combine(b.Dir, "saved.ini");

            // "Save|path" is the reply to the save file prompt that the Save As click raises,
            // naming saved.ini.
            Ui.Answer("Save|" + saved);
            FileMenu("Save As...").PerformClick();
            // Another file, as the dialog writes it, so that Open has no edits to ask about.
            Settings other = new Settings() { FilePath = Path.Combine(b.Dir, "other.ini") };
            dialog.ApplyValues(other);
            other.CHMOptions.Title = "Other";
            other.Save();
            // The dialog now holds other.ini, so Open has to load saved.ini to bring back its
            // title and HHK encoding.
            dialog.InitFields(Settings.Load(other.FilePath), files);
            Assert.Equal("Other", dialog.Current.CHMOptions.Title);
            Ui.Answer("Open|" + saved);
            FileMenu("Open...").PerformClick();

            Assert.Equal(saved, dialog.Current.FilePath);
            Settings t = new Settings();
            dialog.ApplyValues(t);
            Assert.Equal(("Saved Title", 65001), (t.CHMOptions.Title, t.HHKEncoding));
            Assert.Equal(saved, SharedSettings.Default.RecentIniFiles[1]);
        }

        [Fact]
        public void CheckSaveAsksOnlyAfterAnEditAndYesSavesTheEdit()
        {
            string file = Path.Combine(b.Dir, "current.ini");
            Settings s = Start();
            s.CHMOptions.Title = "Before";
            dialog.InitFields(s, files);
            Settings first = new Settings() { FilePath = file };
            // The file is written by ApplyValues and loaded back, so the dialog starts equal to
            // its file and CheckSave returns No without a prompt; typing into the title box is the
            // edit that makes it ask, and the queued Yes saves it.
            dialog.ApplyValues(first);
            first.Save();
            dialog.InitFields(Settings.Load(file), files);
            dialog.Show();
            Application.DoEvents();

            Assert.Equal(DialogResult.No, dialog.CheckSave());

            TitleBox().Text = "After";
            Ui.Answer("Yes");
            Assert.Equal(DialogResult.Yes, dialog.CheckSave());
            Assert.Equal("After", Settings.Load(file).CHMOptions.Title);
        }

        [Fact]
        public void TheFindPanelFindsNextAndPreviousInTheHeaderEditor()
        {
            Settings s = Start();
            s.HtmlHeader = "one two one";
            dialog.InitFields(s, files);
            dialog.Show();
            SelectTab("HTML");
            RichTextBox2 editor = Ui.All(dialog).OfType<RichTextBox2>().First(x => x.Visible && x.Text == "one two one");

            editor.ShowFindTextPanel();
            FindTextPanel find = Ui.All(editor).OfType<FindTextPanel>().Single();
            find.FindTextBox.Text = "one";
            find.DoFindText(true);
            // In "one two one" the matches start at 0 and 8: forward finds 0 then 8, and backward
            // returns to 0.
            Assert.Equal((0, 3), (editor.SelectionStart, editor.SelectionLength));
            find.DoFindText(true);
            Assert.Equal(8, editor.SelectionStart);
            find.DoFindText(false);
            Assert.Equal(0, editor.SelectionStart);

            // In the compact layout Find Previous is a menu item; a search with no match says so.
            find.FindTextBox.Text = "three";
            Ui.All(find).OfType<SplitButton>().Single().DropDownMenu.Items.Cast<ToolStripItem>().Single(x => x.Text == "Find Previous").PerformClick();
            // Null leaves the direction to the panel, here the Find Previous just clicked; "three"
            // has no match, so the selection stays at 0.
            find.DoFindText(null);
            Assert.Equal(0, editor.SelectionStart);
        }

        [Fact]
        public void AdvancedTab()
        {
            Settings s = Start();
            s.CHMOptions.HHPAppendText = "[TEXT POPUPS]\r\npopups.txt";
            s.AdvancedOptions.PrecompileProcess = "/bin/true";
            s.AdvancedOptions.OutputTokensFilename = "tokens.csv";
            s.AdvancedOptions.OutputTokens = "Title|Local";
            s.AdvancedOptions.QuoteMode = Quarelix.Core.IO.QuoteMode.Always;
            Settings t = RoundTrip(s);
            // Line breaks are normalised: every CR is removed and every LF becomes CRLF, so the
            // check holds whichever break the text box hands back.
            Assert.Equal("[TEXT POPUPS]\r\npopups.txt", t.CHMOptions.HHPAppendText.Replace("\r", "").Replace("\n", "\r\n"));
            var a = t.AdvancedOptions;
            Assert.Equal(("/bin/true", "tokens.csv", "Title|Local", Quarelix.Core.IO.QuoteMode.Always), (a.PrecompileProcess, a.OutputTokensFilename, a.OutputTokens, a.QuoteMode));
        }

        [Fact]
        public void ThePreviewOfTheTokensFileLeavesTheDialogEnabled()
        {
            dialog.InitFields(Start(), files);
            dialog.Show();
            SelectTab("Advanced");

            // "OK" is the reply to the box that the preview raises; once it is closed the dialog
            // must be enabled again.
            Ui.Answer("OK");
            Ui.All(dialog).OfType<Button>().Single(x => x.Text == "Preview...").PerformClick();

            Assert.True(dialog.Enabled);
        }
    }
}
