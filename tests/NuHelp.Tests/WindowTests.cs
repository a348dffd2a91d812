/*
 * Drives the main NüHelpForm through its public methods: opening a project .bat file, adding
 * documents, saving, compiling, stopping, resetting the font and running the Options dialog. Work
 * such as a reload or a compile runs while IsBusy is true, so each test calls Wait, which pumps
 * messages on this thread until the run ends. The tests then read the result from the tree as
 * bracketed text built by Tree, or from the multiline output box. The constructor points
 * Settings.Default at the Batch's Out folder and writes three HTML documents before creating the
 * form. Dispose closes the form after each test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Quarelix.Core.UI;
using Quarelix.NüHelp;
using Xunit;

namespace NuHelp.Tests
{
    /// <summary>
    /// The main window as the program creates it, driven on this thread, which pumps its
    /// messages while a run goes on.
    /// </summary>
    public class WindowTests : IDisposable
    {
        readonly Batch b = new Batch("window");
        readonly NüHelpForm form;
        readonly TreeView tree;
        readonly TextBox output;

        public WindowTests()
        {
            // Settings.Default is shared by the whole program, so these values are set before the
            // form is created. OpenAfterCompile is false so that no compiled file is opened during
            // a test.
            Settings.Default.OutputFolder = b.Out;
            Settings.Default.OpenAfterCompile = false;
            // The h1 and h2 headings become the tree's topic nodes. For example, this document
            // shows as "Introduction [ Installing Usage ]".
            b.Doc("guide.html", "<h1>Introduction</h1><p>Start.</p><h2>Installing</h2><p>Copy.</p><h2>Usage</h2><p>Run.</p>");
            b.Doc("notes.html", "<h1>Release Notes</h1><p>New.</p>");
            b.Doc("faq.html", "<h1>Questions</h1><p>Asked.</p>");
            form = new NüHelpForm();
            form.Show();
            // Single throws unless the window holds exactly one TreeView and one multiline
            // TextBox.
            tree = Ui.All(form).OfType<TreeView>().Single();
            output = Ui.All(form).OfType<TextBox>().Single(t => t.Multiline);
        }

        public void Dispose()
        {
            form.Dispose();
        }

        void Wait()
        {
            // Gives up after 60 seconds. Each pass runs the pending messages, which the run needs
            // in order to report and finish, then sleeps 10 ms. The last DoEvents lets through the
            // updates posted as the run ended.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (form.IsBusy && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.False(form.IsBusy, "the run did not end");
            Application.DoEvents();
        }

        /// <summary>
        /// The tree's node texts, with "[" and "]" around the children of a node.
        /// </summary>
        string Tree()
        {
            // For example, a guide.chm node with one child Introduction, which has one child
            // Installing, gives "guide.chm [ Introduction [ Installing ] ]".
            return string.Join(" ", Texts(tree.Nodes));
        }

        static IEnumerable<string> Texts(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n.Text;
                // Leaf nodes get no brackets.
                if (n.Nodes.Count == 0) continue;
                yield return "[";
                foreach (string t in Texts(n.Nodes)) yield return t;
                yield return "]";
            }
        }

        string Project(string args)
        {
            string bat = Path.Combine(b.Dir, "project.bat");
            // The .bat holds one line: a quoted program path, then -Path quoted to the Batch
            // folder, then the given switches. Relative -File names are therefore found in that
            // folder.
            File.WriteAllText(bat, "\"" + Path.Combine(b.Dir, "NuHelp.exe") + "\" \"-Path:" + b.Dir + "\" " + args + "\r\n");
            return bat;
        }

        [Fact]
        public void OpenShowsTheTopicsOfEachOutput()
        {
            // "notes.html*Usage" nests the Release Notes heading under guide's Usage topic.
            // faq.html is a second output with its own .chm node.
            form.OpenProject(Project("\"-File:guide.html|notes.html*Usage\" -File:faq.html"));
            Wait();

            Assert.Equal("guide.chm [ Introduction [ Installing Usage [ Release Notes ] ] ] faq.chm [ Questions ]", Tree());
            // The title carries the name of the running program. Under the test runner that is
            // testhost, so it is replaced before comparing.
            Assert.Equal("NüHelp - project.bat", form.Text.Replace("testhost", "NüHelp"));
        }

        [Fact]
        public void AddAndInsertPlaceDocumentsInTheTree()
        {
            form.OpenProject(Project("-File:guide.html"));
            Wait();

            // With no position given, faq's heading joins guide's output as a sibling after
            // Introduction, as the assert below shows.
            form.AddDocuments(new[] { Path.Combine(b.Dir, "faq.html") }, null);
            Wait();
            // The nodes are guide.chm, then Introduction, then Installing. Below puts Release
            // Notes right after Installing.
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
            form.AddDocuments(new[] { Path.Combine(b.Dir, "notes.html") }, InsertPosition.Below);
            Wait();

            Assert.Equal("guide.chm [ Introduction [ Installing Release Notes Usage ] Questions ]", Tree());
        }

        [Fact]
        public void SaveWritesTheProjectsCommandLine()
        {
            form.OpenProject(Project("-File:guide.html"));
            Wait();
            // Selects Usage, the second child of Introduction. Nested puts notes.html under it,
            // which saves as "notes.html*Usage".
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[1];
            form.AddDocuments(new[] { Path.Combine(b.Dir, "notes.html") }, InsertPosition.Nested);
            Wait();

            string saved = Path.Combine(b.Dir, "saved.bat");
            form.SaveProject(saved);

            string line = File.ReadAllText(saved);
            // -Path is written with a trailing separator. SuccessBox and ErrorBox are written as
            // 5000 even though the project did not give them.
            Assert.EndsWith(" -Path:" + b.Dir + Path.DirectorySeparatorChar + " -File:guide.html|notes.html*Usage -SuccessBox:5000 -ErrorBox:5000", line);
            // Parsing the saved file back must give the same topic for the added entry.
            Assert.Equal("Usage", ProjectList.Parse(new FileInfo(saved)).OutputFiles[0].Entries[1].Topic);
        }

        [Fact]
        public void CompileWritesTheCHMAndShowsTheCompilerOutput()
        {
            form.OpenProject(Project("\"-File:guide.html|notes.html*Usage\""));
            Wait();

            form.Compile();
            Wait();

            Assert.True(File.Exists(Path.Combine(b.Out, "guide.chm")));
            Assert.Contains("Writing CHM", output.Text);
            // The output box must end with the completion line, so nothing else is written after
            // the compile ends.
            Assert.EndsWith("Compiling done." + Environment.NewLine, output.Text);
        }

        [Fact]
        public void StopEndsABuildBeforeTheNextDocument()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "word.docx"), Path.Combine(b.Dir, "word.docx"));
            // With one thread the documents are handled one after another, so the stop arrives
            // before the later documents are appended. NumThreads is set back afterwards because
            // SharedSettings.Default is shared.
            SharedSettings.Default.NumThreads = 1;
            form.OpenProject(Project("-File:word.docx|notes.html|faq.html"));
            // Stop is called straight after OpenProject, without waiting, so that it lands while
            // the reload is still running.
            form.Stop();
            Wait();
            SharedSettings.Default.NumThreads = 3;

            // The Word document may or may not have been converted when the stop came; the
            // documents after it are never appended.
            Assert.DoesNotContain("Release Notes", Tree());
            Assert.DoesNotContain("Questions", Tree());
            Assert.Contains("Reloading stopped.", output.Text);
        }
    
        [Fact]
        public void CtrlShiftSpaceResetsTheFontSize()
        {
            // The font change takes effect only after Pump, because of the 75 ms wait described
            // below.
            form.Font = form.Font.NewSize(20);
            Pump();
            Assert.Equal(20, form.Font.Size);

            object[] args = { new Message(), Keys.Control | Keys.Shift | Keys.Space };
            // ProcessCmdKey is not public, so it is called through reflection on Form2. True means
            // the key was handled.
            Assert.True((bool)typeof(Form2).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
            Pump();

            Assert.Equal(SystemFonts.DefaultFont.Size, form.Font.Size);
        }

        /// <summary>
        /// A font change waits until no other has come for 75 ms.
        /// </summary>
        static void Pump()
        {
            // 50 rounds of 10 ms come to about 500 ms, well past the 75 ms quiet time.
            for (int i = 0; i < 50; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void OptionsAppliesOnOKAndLeavesTheWindowUsable()
        {
            form.OpenProject(Project("-File:guide.html"));
            Wait();
            // The second item of the top menu is the one whose drop-down holds "O&ptions...".
            ToolStripMenuItem project = (ToolStripMenuItem)form.MainMenuStrip.Items[1];

            // Answer has to be set up before the click. PerformClick opens a dialog and does not
            // return until the dialog closes, and the timer's ticks are the only thing that can
            // answer it in the meantime. "OK" closes the Options dialog, then "No" answers the
            // next window that opens.
            Ui.Answer("OK", "No");
            project.DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.Text == "O&ptions...").PerformClick();
            Wait();

            Assert.True(form.Enabled);
            // A reload runs after the options change, and the form must be enabled again once it
            // ends.
            Assert.Contains("Reloading done.", output.Text);
        }
    }
}
