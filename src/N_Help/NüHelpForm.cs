/*
 * Keeps a project as a list of output files, builds each one's topic tree on a background thread,
 * compiles them, and shows the result in a tree, a status line and a log. Menu and tool bar clicks
 * all pass through menuItem_Click to the project operations, and most of those end in Build. Build
 * and Compile hand their work to Run, which starts the worker thread. The ThreadController's
 * events are posted back with BeginInvoke to update progress and, at the end, to RunFinished. The
 * docs and tempFiles dictionaries are keyed by output file; the worker fills them and the UI
 * thread reads them once the run has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Quarelix.Core.UI;
using Quarelix.Core.Utils;
using Quarelix.NüHelp.CHM;
using Quarelix.NüHelp.Properties;

namespace Quarelix.NüHelp
{
    /// <summary>
    /// The main window, opened when the program starts without arguments: a project (.bat file)
    /// of output files, the topic tree of each, and the build and compile runs. It also holds the
    /// file helpers that the batch run uses for Word documents and temporary folders.
    /// </summary>
    public class NüHelpForm : Form2, IHelpFile
    {
        /// <summary>
        /// Guards the check-and-create of GetNonExistingHtmlFile across worker threads.
        /// </summary>
        private static readonly object htmlFileLock = new object();

        /// <summary>
        /// The first pair is the dialog's default filter, so Word and HTML documents show together.
        /// </summary>
        private const string DOCUMENT_FILTER = "Documents|*.doc;*.docx;*.htm;*.html|Word Documents|*.doc;*.docx|HTML Files|*.htm;*.html|All Files|*.*";
        /// <summary>
        /// Projects are saved and opened as .bat files holding the command line.
        /// </summary>
        private const string PROJECT_FILTER = "Project Files|*.bat";

        #region fields

        MenuStrip menuBar = new MenuStrip() { GripStyle = ToolStripGripStyle.Hidden };
        ToolStripMenuItem miFile = new ToolStripMenuItem("&File");
        ToolStripMenuItem miNew = new ToolStripMenuItem("&New", Resources.New);
        ToolStripMenuItem miOpen = new ToolStripMenuItem("&Open...", Resources.openfile);
        ToolStripMenuItem miSave = new ToolStripMenuItem("&Save", Resources.Save2);
        ToolStripMenuItem miSaveAs = new ToolStripMenuItem("Save &As...", Resources.SaveAs);
        ToolStripMenuItem miExit = new ToolStripMenuItem("E&xit");
        ToolStripMenuItem miProject = new ToolStripMenuItem("&Project");
        ToolStripMenuItem miAdd = new ToolStripMenuItem("&Add Documents...", Resources.Add);
        ToolStripMenuItem miInsert = new ToolStripMenuItem("&Insert Documents", Resources.Insert2);
        ToolStripMenuItem miInsertNested = new ToolStripMenuItem("&Nested in the Selected Topic...");
        ToolStripMenuItem miInsertAbove = new ToolStripMenuItem("&Above the Selected Topic...");
        ToolStripMenuItem miInsertBelow = new ToolStripMenuItem("&Below the Selected Topic...");
        ToolStripMenuItem miRemove = new ToolStripMenuItem("&Remove Document", Resources.Remove);
        /// <summary>
        /// The shortcut keys work through the menu strip even while the Project menu is closed.
        /// </summary>
        ToolStripMenuItem miReload = new ToolStripMenuItem("Re&load", Resources.Reload) { ShortcutKeys = Keys.F5 };
        ToolStripMenuItem miCompile = new ToolStripMenuItem("&Compile", Resources.Compile3) { ShortcutKeys = Keys.F7 };
        /// <summary>
        /// Starts disabled; EnableEditing turns it on for the length of a run.
        /// </summary>
        ToolStripMenuItem miStop = new ToolStripMenuItem("S&top") { Enabled = false };
        ToolStripMenuItem miExpandAll = new ToolStripMenuItem("&Expand All", Resources.expand_all);
        ToolStripMenuItem miCollapseAll = new ToolStripMenuItem("C&ollapse All", Resources.collapse_all);
        ToolStripMenuItem miOptions = new ToolStripMenuItem("O&ptions...", Resources.Options);
        ToolStripMenuItem miHelp = new ToolStripMenuItem("&Help");
        ToolStripMenuItem miHelpMainScreen = new ToolStripMenuItem("&Main Screen", Resources.Help);
        ToolStripMenuItem miHelpQuickStart = new ToolStripMenuItem("&Quick Start");
        ToolStripMenuItem miHelpCommandLine = new ToolStripMenuItem("&Command Line");
        ToolStripMenuItem miHelpAbout = new ToolStripMenuItem("&About");

        /// <summary>
        /// 24 x 24 scaling enlarges the menu images reused by the tool bar buttons.
        /// </summary>
        ToolStrip toolBar = new ToolStrip() { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(24, 24) };
        ToolStripButton tbStop = new ToolStripButton("Stop") { Enabled = false };

        /// <summary>
        /// The ImageList is created empty here; the constructor adds the root, folder and item
        /// images that RefreshTree and AddNodes name by key.
        /// </summary>
        TreeView tree = new TreeView() { HideSelection = false, ImageList = new ImageList() };
        Label lbStatus = new Label() { AutoSize = true };
        ProgressBar progress = new ProgressBar() { Maximum = 100, MinimumSize = new Size(200, 16) };
        /// <summary>
        /// The run log; Log appends to it on the UI thread only.
        /// </summary>
        TextBox tbOutput = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        /// <summary>
        /// Each dialog is created on first use and then reused, so it keeps its state between uses;
        /// Dispose frees them.
        /// </summary>
        OpenFileDialog dialogOpen = null; // created as needed
        OpenFileDialog dialogAdd = null;
        SaveFileDialog dialogSave = null;
        OptionsDialog dialogOptions = null;

        #endregion fields

        /// <summary>
        /// Replaced as a whole by NewProject and OpenProject; SettingsOf and DeleteBuildFiles walk
        /// its output list.
        /// </summary>
        ProjectList projectList;
        /// <summary>
        /// The output that Add, Insert, Remove, Save and Options act on; choosing any node in the
        /// tree sets it to that node's root.
        /// </summary>
        ProjectList.OutputFile activeFile;
        /// <summary>
        /// The last built document of each output file, with the temporary files that build made.
        /// </summary>
        Dictionary<ProjectList.OutputFile, CHMDocument> docs = new Dictionary<ProjectList.OutputFile, CHMDocument>();
        /// <summary>
        /// Filled and cleared together with docs, so every key of docs also has a list here.
        /// </summary>
        Dictionary<ProjectList.OutputFile, List<string>> tempFiles = new Dictionary<ProjectList.OutputFile, List<string>>();

        /// <summary>
        /// One controller serves every run; Run resets it before each one.
        /// </summary>
        ThreadController tcon = new ThreadController();
        /// <summary>
        /// Non-null from Run until RunFinished, which is set to run on the UI thread; IsBusy
        /// depends on it.
        /// </summary>
        Thread worker = null;
        /// <summary>
        /// Written by the worker and read by RunFinished, which the controller's ThreadFinished
        /// event schedules after the work ends.
        /// </summary>
        Exception workerError = null;

        /// <summary>
        /// Implements IHelpFile, so F1 help in this window and its child dialogs opens the
        /// program's CHM.
        /// </summary>
        public string HelpFile { get { return HelpConstants.CHMFile; } }

        /// <summary>
        /// True while a build or compile runs on the worker thread.
        /// </summary>
        public bool IsBusy { get { return worker != null; } }

        public NüHelpForm()
        {
            Icon = Resources.NüHelp;

            SharedSettings ss = SharedSettings.Default;
            // The saved font size is applied to the system menu font, so the whole window scales
            // with it.
            Font = SystemFonts.MenuFont.NewSize(ss.FontSize);
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(ss.WindowX, ss.WindowY, ss.WindowW, ss.WindowH);
            // (0,0) means never placed; a window mostly off the screens is brought back.
            if ((ss.WindowX == 0 && ss.WindowY == 0) || !Bounds.IsOnScreen(0.6))
                CenterOn(Bounds.MostOverlap());
            // Maximizing after Bounds are set makes the saved bounds the window's restore bounds.
            if (ss.WindowState == FormWindowState.Maximized)
                WindowState = FormWindowState.Maximized;

            // These keys are the ones RefreshTree and AddNodes use.
            tree.ImageList.Images.Add("root", Resources.TreeRoot);
            tree.ImageList.Images.Add("folder", Resources.TreeFolder);
            tree.ImageList.Images.Add("item", Resources.TreeItem);
            tree.HelpURL(HelpConstants.ProjectTree);

            // One column of three rows: tree, status pane, log. The extra height is split 70/30
            // between rows 0 and 2, and the status row keeps its height.
            RCLayout layout = new RCLayout(1);
            layout.OverallInsets = new Insets(5);
            layout.Col[0].expand = layout.Col[0].shrink = 1;
            layout.Row[0].expand = layout.Row[0].shrink = 0.7;
            layout.Row[2].expand = layout.Row[2].shrink = 0.3;
            // Every cell fills its width; only the tree and the log also fill their height.
            layout.ParamDefault.fillX = 1;
            layout[tree].fillY = 1;
            layout[tree].prefHeight = 300;
            layout[tbOutput].fillY = 1;
            layout[tbOutput].prefHeight = 150;
            Pane statusPane = new Pane(0, lbStatus, progress);
            Pane pane = new Pane(layout) { HelpURL = HelpConstants.MainScreen };
            pane.add(tree);
            pane.add(statusPane);
            pane.add(tbOutput);
            ContentPane = pane;

            miFile.DropDownItems.AddRange(new ToolStripItem[] { miNew, miOpen, miSave, miSaveAs, new ToolStripSeparator(), miExit });
            miInsert.DropDownItems.AddRange(new ToolStripItem[] { miInsertNested, miInsertAbove, miInsertBelow });
            miProject.DropDownItems.AddRange(new ToolStripItem[] { miAdd, miInsert, miRemove, new ToolStripSeparator(),
                miReload, miCompile, miStop, new ToolStripSeparator(), miExpandAll, miCollapseAll, new ToolStripSeparator(), miOptions });
            miHelp.DropDownItems.AddRange(new ToolStripItem[] { miHelpMainScreen, miHelpQuickStart, miHelpCommandLine, new ToolStripSeparator(), miHelpAbout });
            menuBar.Items.AddRange(new ToolStripItem[] { miFile, miProject, miHelp });

            // Each tool bar button mirrors a menu item. Its text drops the '&' and the trailing
            // dots, so "&Add Documents..." becomes "Add Documents". Tag holds the menu item, which
            // EnableEditing uses to find these buttons.
            foreach (ToolStripMenuItem mi in new ToolStripMenuItem[] { miNew, miOpen, miSave, miAdd, miInsert, miRemove, miReload, miCompile, miExpandAll, miCollapseAll, miOptions })
            {
                ToolStripButton b = new ToolStripButton(mi.Text.Replace("&", "").TrimEnd('.'), mi.Image) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, Tag = mi };
                // Insert has no action of its own; its button nests, the first of its choices.
                b.Click += delegate { (mi == miInsert ? miInsertNested : mi).PerformClick(); };
                toolBar.Items.Add(b);
            }
            // tbStop has no Tag, so EnableEditing sets it separately and in reverse.
            tbStop.Click += delegate { miStop.PerformClick(); };
            toolBar.Items.Add(tbStop);

            // Every menu item with an action goes to the one handler; miInsert and the top-level
            // menus only open submenus and are left out.
            foreach (ToolStripMenuItem mi in new ToolStripMenuItem[] { miNew, miOpen, miSave, miSaveAs, miExit, miAdd, miInsertNested, miInsertAbove, miInsertBelow,
                miRemove, miReload, miCompile, miStop, miExpandAll, miCollapseAll, miOptions, miHelpMainScreen, miHelpQuickStart, miHelpCommandLine, miHelpAbout })
                mi.Click += new EventHandler(menuItem_Click);
            // The Open item's drop-down lists recent projects; their clicks take a separate path.
            miOpen.DropDownItemClicked += new ToolStripItemClickedEventHandler(miOpen_DropDownItemClicked);
            // The root node's Tag is its OutputFile, so selecting any topic makes that topic's
            // output active.
            tree.AfterSelect += delegate
            {
                TreeNode root = tree.SelectedNode;
                while (root != null && root.Parent != null) root = root.Parent;
                if (root != null) activeFile = (ProjectList.OutputFile)root.Tag;
            };

            // Controller events come from the worker thread, so each one is posted to the UI
            // thread. The bar shows a percentage capped at 100: 30 of 120 gives 25. A MaxValue of
            // 0 leaves the bar unchanged instead of dividing by zero.
            tcon.ProgressChanged += (s, e) => BeginInvoke(new Action(() =>
            {
                lbStatus.Text = e.Message;
                if (e.MaxValue > 0) progress.Value = (int)Math.Min(100, 100 * e.ProgressValue / e.MaxValue);
            }));
            tcon.StopRequested += (s, e) => BeginInvoke(new Action(() => Log(e.Message)));
            // The end of every run is handled here on the UI thread.
            tcon.ThreadFinished += (s, e) => BeginInvoke(new Action(() => RunFinished(e.Message)));

            // The menu is added last, so it docks above the tool bar.
            Controls.Add(toolBar);
            // Menu and tool bar are both docked at the top; the control added later docks
            // outermost.
            Controls.Add(menuBar);
            // Lets the form route Alt and menu keys to this strip.
            MainMenuStrip = menuBar;

            // Starts with an empty project; ClearBuild has nothing to delete yet.
            NewProject();
            refreshRecentFilesMenu();
        }

        #region project

        /// <summary>
        /// An empty project of one output file, as Parse makes it.
        /// </summary>
        public void NewProject()
        {
            // Old build files are deleted while the old projectList is still current, since
            // DeleteBuildFiles finds their settings through it.
            ClearBuild();
            projectList = new ProjectList();
            projectList.OutputFiles.Add(new ProjectList.OutputFile());
            activeFile = projectList.OutputFiles[0];
            RefreshTree();
        }

        public void OpenProject(string path)
        {
            // Parsing comes first, so a project that fails to parse leaves the current project and
            // its build untouched.
            ProjectList p = ProjectList.Parse(new FileInfo(path));
            ClearBuild();
            projectList = p;
            activeFile = projectList.OutputFiles[0];
            // Records the path among the recent files and as the folder for the next project
            // dialog.
            addFilename(path);
            Build();
        }

        /// <summary>
        /// Writes the project's command line to path: the active output as its built topic tree
        /// gives it, the others as they are. Output files with no documents are left out.
        /// </summary>
        public void SaveProject(string path)
        {
            CHMDocument doc;
            // Only a built active output with documents is rewritten from its topic tree; other
            // outputs are saved as they were parsed.
            if (docs.TryGetValue(activeFile, out doc) && activeFile.Entries.Count > 0)
            {
                ProjectList.OutputFile of = doc.ToProjectOutputFile();
                // The settings file and raw argument are kept, since the document's output file
                // does not carry them.
                of.SettingsFile = activeFile.SettingsFile;
                of.RawArg = activeFile.RawArg;
                int i = projectList.OutputFiles.IndexOf(activeFile);
                projectList.OutputFiles[i] = of;
                // Both dictionaries are re-keyed to the new OutputFile object, so lookups through
                // activeFile still find the build and its temporary files.
                docs.Remove(activeFile);
                docs[of] = doc;
                tempFiles[of] = tempFiles[activeFile];
                tempFiles.Remove(activeFile);
                activeFile = of;
            }

            // The saved copy leaves out outputs without documents; projectList itself keeps them.
            ProjectList save = new ProjectList()
            {
                SuccessBoxMillis = projectList.SuccessBoxMillis,
                ErrorBoxMillis = projectList.ErrorBoxMillis,
                OutputFiles = projectList.OutputFiles.Where(x => x.Entries.Count > 0).ToList()
            };
            // Raised to menuItem_Click, which shows it as an error message.
            if (save.OutputFiles.Count == 0)
                throw new ArgumentException("The project has no documents to save.");
            // UTF-8 without a byte order mark, which would spoil the command for cmd.exe.
            File.WriteAllText(path, ProjectList.ToCommandLine(save), new UTF8Encoding(false));
            // Later Saves write here without asking, and RefreshTree puts the file name in the
            // title.
            projectList.BatchFileSourceFile = new FileInfo(path);
            addFilename(path);
            RefreshTree();
        }

        /// <summary>
        /// Adds documents to the active output: at the end when position is null, otherwise
        /// nested in, above or below the selected topic. The tree is built again.
        /// </summary>
        public void AddDocuments(string[] files, InsertPosition? position)
        {
            // Without a position, topic stays null and the documents are added at the end.
            string topic = null;
            if (position != null)
            {
                // A root node's Tag is an OutputFile, not a CHMNode, so selecting a root is
                // refused here as well.
                CHMNode node = tree.SelectedNode == null ? null : tree.SelectedNode.Tag as CHMNode;
                if (node == null)
                    throw new ArgumentException("Select the topic to insert the documents at.");
                topic = node.InvariantNameThenName;
            }
            foreach (string f in files)
                activeFile.Add(new FileInfo(f), topic, position ?? default(InsertPosition));
            // The first file's folder becomes the starting folder of the next Add dialog.
            if (files.Length > 0)
                SharedSettings.Default.SourceFolder = Path.GetDirectoryName(files[0]);
            Build();
        }

        /// <summary>
        /// Removes the document of the selected topic from its output; the tree is built again.
        /// </summary>
        public void RemoveDocument()
        {
            CHMNode node = tree.SelectedNode == null ? null : tree.SelectedNode.Tag as CHMNode;
            // Roots and topics without a source document have no OriginalFile2, so they cannot be
            // removed.
            if (node == null || node.OriginalFile2 == null)
                throw new ArgumentException("Select a topic of the document to remove.");
            // Paths are compared without regard to case. When no entry matches, nothing is
            // removed, but the tree is still built again.
            ProjectList.Entry entry = activeFile.Entries.FirstOrDefault(e => string.Compare(e.ContentFile.FullName, node.OriginalFile2.FullName, true) == 0);
            if (entry != null)
                activeFile.Entries.Remove(entry);
            Build();
        }

        /// <summary>
        /// The settings of an output file: its own settings file, or else the one in effect for
        /// the output before it, starting from the default settings, as the batch run does.
        /// </summary>
        private Settings SettingsOf(ProjectList.OutputFile of)
        {
            // Settings carry forward in project order. With outputs A (a.ini), B (none) and C
            // (c.ini), B gets a.ini's settings and C gets c.ini's. The files are read again on
            // every call.
            Settings current = Settings.Default;
            foreach (ProjectList.OutputFile x in projectList.OutputFiles)
            {
                if (x.SettingsFile != null)
                {
                    // A missing settings file on any earlier output throws, even when the output
                    // asked for has its own.
                    if (!File.Exists(x.SettingsFile.FullName))
                        throw new ArgumentException("Cannot find Ini file: " + x.SettingsFile.FullName);
                    current = Settings.Load(x.SettingsFile.FullName);
                }
                // An output that is not in the list gets the settings of the last output.
                if (x == of) break;
            }
            return current;
        }

        #endregion project

        #region runs

        /// <summary>
        /// Builds the topic tree of every output file on the worker thread. The files of the last
        /// build are removed first, so the new topic files keep their names.
        /// </summary>
        public void Build()
        {
            // Clearing and refreshing first shows the bare roots while the build runs.
            ClearBuild();
            RefreshTree();
            // ToList makes a separate list for the worker to loop over.
            List<ProjectList.OutputFile> outputs = projectList.OutputFiles.Where(x => x.Entries.Count > 0).ToList();
            // With nothing to build, no run starts and editing stays enabled.
            if (outputs.Count == 0) return;
            Run("Reloading", delegate
            {
                foreach (ProjectList.OutputFile of in outputs)
                {
                    Settings settings = SettingsOf(of);
                    CHMDocument doc = new CHMDocument();
                    List<string> temp = new List<string>();
                    // Both dictionaries are filled before Append runs, so an output that fails or
                    // is stopped partway still has its files found by the next DeleteBuildFiles.
                    docs[of] = doc;
                    tempFiles[of] = temp;
                    NüHelpMain.Append(SharedSettings.Default.NumThreads, of, doc, settings, temp, tcon);
                    // A stop takes effect between outputs; outputs not yet reached get no entry in
                    // docs.
                    if (tcon.IsStopRequested) return;
                }
            });
        }

        /// <summary>
        /// Compiles every output file through the batch run's Execute. A CHM that another program
        /// holds open is reported first; afterwards each CHM whose settings ask for it is opened.
        /// </summary>
        public void Compile()
        {
            // Every built CHM is checked before anything else happens, so a locked file stops the
            // compile before any file is deleted.
            foreach (var kv in docs)
            {
                FileInfo chm = CHMCompile.GetCHMFile(SettingsOf(kv.Key), kv.Value);
                if (File.Exists(chm.FullName) && FileUtil.IsFileLocked(chm))
                {
                    string holders;
                    try
                    {
                        // Names the processes that hold the file; when the lookup cannot load its
                        // native entry point or library, a generic wording is used.
                        holders = string.Join(", ", FileUtil.GetFileLockedByProcesses(chm.FullName).Select(p => p.ProcessName).ToArray());
                    }
                    catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
                    {
                        holders = "another program";
                    }
                    // The exception reaches menuItem_Click, which shows it.
                    throw new ArgumentException("The CHM file is open in " + holders + ": " + chm.FullName
                        + "\nClose it and compile again (help topic " + HelpConstants.File_Locked + ").");
                }
            }

            projectList.NumThreads = SharedSettings.Default.NumThreads;
            List<ProjectList.OutputFile> outputs = projectList.OutputFiles.Where(x => x.Entries.Count > 0).ToList();
            if (outputs.Count == 0)
                throw new ArgumentException("The project has no documents to compile.");
            // Same OutputFile objects as projectList, without the empty ones.
            ProjectList toCompile = new ProjectList() { NumThreads = projectList.NumThreads, OutputFiles = outputs };
            // The worker reads this copy rather than docs, so changes to docs on the UI thread do
            // not affect the loop after Execute.
            Dictionary<ProjectList.OutputFile, CHMDocument> built = new Dictionary<ProjectList.OutputFile, CHMDocument>(docs);
            // The last build's files go, but its documents stay in docs, so the tree and the CHM
            // names still have them.
            DeleteBuildFiles(true);
            Run("Compiling", delegate
            {
                // The compile log is collected in memory and posted to the window in the finally
                // block, so it appears even when Execute throws; the exception still reaches Run.
                StringWriter log = new StringWriter();
                try
                {
                    NüHelpMain.Execute(toCompile, Settings.Default, tcon, log);
                }
                finally
                {
                    string text = log.ToString();
                    BeginInvoke(new Action(() => Log(text)));
                }
                // After a stop, no CHM is opened.
                if (tcon.IsStopRequested) return;
                foreach (var kv in built)
                {
                    Settings s = SettingsOf(kv.Key);
                    FileInfo chm = CHMCompile.GetCHMFile(s, kv.Value);
                    // Only outputs whose settings ask for it, and whose CHM now exists, are
                    // opened.
                    if (!s.OpenAfterCompile || !File.Exists(chm.FullName)) continue;
                    try
                    {
                        // UseShellExecute opens the CHM with the program that Windows associates
                        // with it.
                        Process.Start(new ProcessStartInfo(chm.FullName) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        // A CHM that cannot be opened is only logged, so the run still ends as
                        // done.
                        BeginInvoke(new Action(() => Log("Cannot open " + chm.FullName + ": " + ex.Message)));
                    }
                }
            });
        }

        public void Stop()
        {
            // Only asks the worker to stop; the work checks IsStopRequested, and RunFinished
            // follows once the work returns.
            if (IsBusy) tcon.RequestStop("Stopped by the user.");
        }

        /// <summary>
        /// Runs the work on the worker thread; the window stays usable, and its editing is off
        /// until the controller reports the thread finished.
        /// </summary>
        private void Run(string what, Action work)
        {
            // Only one run at a time; worker is cleared only in RunFinished.
            if (IsBusy) throw new InvalidOperationException("A run is going on.");
            // Clears the stop request of the previous run, which would otherwise end this one at
            // once.
            tcon.Reset();
            workerError = null;
            EnableEditing(false);
            lbStatus.Text = what + "...";
            progress.Value = 0;
            Log(what + "...");
            worker = new Thread(delegate ()
            {
                string msg = what + " done.";
                try
                {
                    work();
                    // A stopped run reports "stopped", not "done".
                    if (tcon.IsStopRequested) msg = what + " stopped.";
                }
                catch (Exception ex)
                {
                    // The exception is kept for RunFinished instead of leaving the thread, where
                    // an unhandled exception would end the process.
                    workerError = ex;
                    msg = what + " failed.";
                }
                // Called on every path, whether the work finished, stopped or failed.
                tcon.ThreadDone(msg);
            });
            // A background thread does not keep the process alive; OnFormClosing still waits for
            // it.
            worker.IsBackground = true;
            worker.Start();
        }

        private void RunFinished(string message)
        {
            // Cleared first, so IsBusy is false again before the next run can start.
            worker = null;
            EnableEditing(true);
            lbStatus.Text = message;
            Log(message);
            // Shows the topics that the run built.
            RefreshTree();
            if (workerError != null)
            {
                Log(workerError.Message);
                MessageBox2.ShowError(this, workerError);
            }
        }

        private void EnableEditing(bool enable)
        {
            // Stop, Exit, Expand, Collapse and the help items stay usable during a run.
            foreach (ToolStripItem mi in new ToolStripItem[] { miNew, miOpen, miSave, miSaveAs, miAdd, miInsert, miRemove, miReload, miCompile, miOptions })
                mi.Enabled = enable;
            // Only the buttons that mirror a menu item have a ToolStripItem Tag, so tbStop is
            // skipped here.
            foreach (ToolStripItem b in toolBar.Items)
                if (b.Tag is ToolStripItem) b.Enabled = enable;
            // Stop is enabled exactly while editing is off.
            miStop.Enabled = tbStop.Enabled = !enable;
        }

        /// <summary>
        /// Forgets the last build after deleting its files, which a new build or compile would
        /// otherwise meet, giving its topic files other names (name-2.html).
        /// </summary>
        private void ClearBuild()
        {
            // Deletes unconditionally, whatever DeleteTempFiles says.
            DeleteBuildFiles(true);
            docs.Clear();
            tempFiles.Clear();
        }

        /// <summary>
        /// Deletes the topic files and converted documents of the last build; unless always, only
        /// where the settings ask for temporary files to be deleted.
        /// </summary>
        private void DeleteBuildFiles(bool always)
        {
            foreach (var kv in docs)
            {
                // SettingsOf can throw for a missing settings file, which ends the deletion for
                // the outputs after it.
                Settings s = SettingsOf(kv.Key);
                if (!always && !s.DeleteTempFiles) continue;
                kv.Value.DeleteAllFiles();
                foreach (string f in tempFiles[kv.Key])
                    if (File.Exists(f)) File.Delete(f);
                // Empty folders left in the output folder are removed; the output folder itself
                // stays.
                DeleteEmptyDirectories(s.OutputFolder);
            }
        }

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // "\r\n" becomes "\n" first, then every "\n" becomes Environment.NewLine, so
            // "a\r\nb\nc" ends with the same line break after each part. Trailing white space is
            // trimmed and one line break is appended.
            tbOutput.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine).TrimEnd() + Environment.NewLine);
        }

        #endregion runs

        #region tree

        /// <summary>
        /// One root for each output file, named after its CHM file; under it the topics of its
        /// last build.
        /// </summary>
        private void RefreshTree()
        {
            // The title shows the project file name once the project has been opened or saved.
            string file = projectList.BatchFileSourceFile == null ? "" : " - " + projectList.BatchFileSourceFile.Name;
            Text = Application.ProductName + file;

            // BeginUpdate and EndUpdate hold back redrawing while the whole tree is rebuilt.
            tree.BeginUpdate();
            tree.Nodes.Clear();
            for (int i = 0; i < projectList.OutputFiles.Count; i++)
            {
                ProjectList.OutputFile of = projectList.OutputFiles[i];
                CHMDocument doc;
                docs.TryGetValue(of, out doc);
                // The root is named after the CHM when the output has built topics, otherwise
                // after its first document, otherwise "Output N" counted from 1.
                string name = "Output " + (i + 1);
                if (doc != null && doc.Nodes.Count > 0)
                    name = CHMCompile.GetCHMFile(SettingsOf(of), doc).Name;
                else if (of.Entries.Count > 0)
                    name = of.Entries[0].ContentFile.Name;
                // The Tag lets AfterSelect find the output of any node below this root.
                TreeNode root = new TreeNode(name) { Tag = of, ImageKey = "root", SelectedImageKey = "root" };
                tree.Nodes.Add(root);
                if (doc != null)
                    AddNodes(root.Nodes, doc.Nodes);
                // Selecting the root raises AfterSelect, which sets activeFile to this same
                // output.
                if (of == activeFile) tree.SelectedNode = root;
            }
            tree.ExpandAll();
            tree.EndUpdate();
        }

        private static void AddNodes(TreeNodeCollection parent, List<CHMNode> nodes)
        {
            foreach (CHMNode n in nodes)
            {
                // Topics with children get the folder image; the recursion follows the topic
                // nesting.
                string image = n.ChildNodes.Count > 0 ? "folder" : "item";
                TreeNode t = new TreeNode(n.Name) { Tag = n, ImageKey = image, SelectedImageKey = image };
                parent.Add(t);
                AddNodes(t.Nodes, n.ChildNodes);
            }
        }

        #endregion tree

        #region menus

        private void menuItem_Click(object src, EventArgs e)
        {
            // Every failure of a menu action ends in an error box, which is how the
            // ArgumentExceptions thrown by the operations reach the user.
            try
            {
                if (src == miNew)
                    NewProject();
                else if (src == miOpen)
                {
                    // The File menu is closed first, so it does not stay open under the modal
                    // dialog.
                    miFile.DropDown.Close();
                    if (dialogOpen == null)
                        dialogOpen = new OpenFileDialog() { CheckFileExists = true, Title = "Open Project", Filter = PROJECT_FILTER };
                    if (!String.IsNullOrEmpty(SharedSettings.Default.SourceFolderBatch)) dialogOpen.InitialDirectory = SharedSettings.Default.SourceFolderBatch;
                    if (dialogOpen.ShowDialog(this) == DialogResult.OK)
                        OpenProject(dialogOpen.FileName);
                }
                else if (src == miSave || src == miSaveAs)
                {
                    // Save falls back to Save As when the project has never been saved.
                    string path = projectList.BatchFileSourceFile == null ? null : projectList.BatchFileSourceFile.FullName;
                    // Save asks for a path when the project has never been saved or opened; Save
                    // As always asks.
                    if (src == miSaveAs || path == null)
                    {
                        if (dialogSave == null)
                            dialogSave = new SaveFileDialog() { OverwritePrompt = true, Title = "Save Project As", Filter = PROJECT_FILTER, DefaultExt = "bat" };
                        if (!String.IsNullOrEmpty(SharedSettings.Default.SourceFolderBatch)) dialogSave.InitialDirectory = SharedSettings.Default.SourceFolderBatch;
                        // Cancel leaves the project as it was.
                        if (dialogSave.ShowDialog(this) != DialogResult.OK) return;
                        path = dialogSave.FileName;
                    }
                    SaveProject(path);
                }
                else if (src == miExit)
                    Close();
                else if (src == miAdd || src == miInsertNested || src == miInsertAbove || src == miInsertBelow)
                {
                    if (dialogAdd == null)
                        dialogAdd = new OpenFileDialog() { CheckFileExists = true, Multiselect = true, Title = "Add Documents", Filter = DOCUMENT_FILTER };
                    if (!String.IsNullOrEmpty(SharedSettings.Default.SourceFolder)) dialogAdd.InitialDirectory = SharedSettings.Default.SourceFolder;
                    InsertPosition? position = null;
                    if (src == miInsertNested) position = InsertPosition.Nested;
                    else if (src == miInsertAbove) position = InsertPosition.Above;
                    else if (src == miInsertBelow) position = InsertPosition.Below;
                    // The selection is checked before the file dialog, so the user is not asked
                    // for files that cannot be inserted; AddDocuments checks it again.
                    if (position != null && !(tree.SelectedNode != null && tree.SelectedNode.Tag is CHMNode))
                        throw new ArgumentException("Select the topic to insert the documents at.");
                    if (dialogAdd.ShowDialog(this) == DialogResult.OK)
                        AddDocuments(dialogAdd.FileNames, position);
                }
                else if (src == miRemove)
                    RemoveDocument();
                else if (src == miReload)
                    Build();
                else if (src == miCompile)
                    Compile();
                else if (src == miStop)
                    Stop();
                else if (src == miExpandAll)
                    tree.ExpandAll();
                else if (src == miCollapseAll)
                    tree.CollapseAll();
                else if (src == miOptions)
                    ShowOptions();
                else if (src == miHelpMainScreen)
                    HelpConstants.ShowHelp(this, HelpConstants.MainScreen);
                else if (src == miHelpQuickStart)
                    HelpConstants.ShowHelp(this, HelpConstants.Quick_Start);
                else if (src == miHelpCommandLine)
                    HelpConstants.ShowHelp(this, HelpConstants.CommandLine);
                else if (src == miHelpAbout)
                    HelpConstants.ShowHelp(this, HelpConstants.About);
            }
            catch (System.Exception ex)
            {
                MessageBox2.ShowError(this, ex);
            }
        }

        /// <summary>
        /// Edits the settings of the active output. On OK the edits are applied, and a settings
        /// file other than the default one becomes the output's -Ini file.
        /// </summary>
        private void ShowOptions()
        {
            Settings settings = SettingsOf(activeFile);
            CHMDocument doc;
            // Without a build, the dialog gets an empty file list.
            List<string> allFiles = docs.TryGetValue(activeFile, out doc) ? doc.GetAllFiles() : new List<string>();

            if (dialogOptions == null)
                dialogOptions = new OptionsDialog();
            // Owner is set before each showing.
            dialogOptions.Owner = this;
            dialogOptions.InitFields(settings, allFiles);
            if (dialogOptions.ShowDialog(this) != DialogResult.OK) return;
            // CheckSave may offer to save the settings; Cancel there drops all the edits.
            if (dialogOptions.CheckSave() == DialogResult.Cancel) return;

            Settings current = dialogOptions.Current;
            dialogOptions.ApplyValues(current);
            // File paths are compared without regard to case. The default settings leave the
            // output without an -Ini file; any other file becomes its -Ini file.
            if (current == Settings.Default || string.Compare(current.FilePath, Settings.Default.FilePath, true) == 0)
                activeFile.SettingsFile = null;
            else
                activeFile.SettingsFile = new FileInfo(current.FilePath);
            // The build runs again with the new settings.
            Build();
        }

        private void addFilename(string fn)
        {
            SharedSettings Default = SharedSettings.Default;
            // The project folder becomes the start folder of the next Open and Save dialogs.
            Default.SourceFolderBatch = Path.GetDirectoryName(fn);

            // Any earlier entry for the same path, in any case, is removed, and the path goes
            // first, newest first.
            Default.RecentFiles.RemoveAll(delegate(string t) { return String.Compare(t, fn, true) == 0; });
            Default.RecentFiles.Insert(0, fn);
            // Trims the oldest entries down to MaxRecentFiles: with a limit of 4 and 5 entries,
            // the last one goes. The Count check ends the loop when the limit is negative.
            while (Default.RecentFiles.Count > Default.MaxRecentFiles && Default.RecentFiles.Count > 0)
                Default.RecentFiles.RemoveAt(Default.RecentFiles.Count - 1);

            refreshRecentFilesMenu();
        }

        private void refreshRecentFilesMenu()
        {
            miOpen.DropDown.Items.Clear();
            foreach (string s in SharedSettings.Default.RecentFiles)
            {
                // Missing files are left off the menu but stay in the saved list.
                if (File.Exists(s))
                    miOpen.DropDown.Items.Add(s);
            }
        }

        private void miOpen_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            try
            {
                // The item's text is the full project path.
                string path = e.ClickedItem.Text;
                if (!File.Exists(path))
                {
                    // The file may have gone since the menu was built.
                    DialogResult dr = MessageBox2.Show(this, "The file no longer exists.  Remove from list?", "File Not Found", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dr == DialogResult.Yes)
                    {
                        // Removed from both the menu and the saved list.
                        miOpen.DropDownItems.Remove(e.ClickedItem);
                        SharedSettings.Default.RecentFiles.RemoveAll(delegate(string t) { return String.Compare(t, path, true) == 0; });
                    }
                }
                else
                    OpenProject(path);
            }
            catch (System.Exception ex)
            {
                MessageBox2.ShowError(this, ex);
            }
        }

        #endregion menus

        /// <summary>
        /// A run is stopped and waited for, so no Word instance is left behind; then the window's
        /// place, state and font size go to the shared settings, which are saved.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Another handler cancelled the close, so the run, the files and the settings stay as
            // they are.
            if (e.Cancel) return;

            // Blocking the UI thread with Join can finish because the worker's handlers shown here
            // post with BeginInvoke, which does not wait for the UI thread.
            Thread t = worker;
            if (t != null)
            {
                tcon.RequestStop("The window is closing.");
                t.Join();
            }

            try
            {
                // Deletes only where the settings ask for it; errors are ignored, so the window
                // settings below are still saved.
                DeleteBuildFiles(false);
            }
            catch { }

            SharedSettings ss = SharedSettings.Default;
            // RestoreBounds gives the normal-size place when the window is maximized or minimized.
            Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            ss.WindowX = b.X;
            ss.WindowY = b.Y;
            ss.WindowW = b.Width;
            ss.WindowH = b.Height;
            // A minimized window is saved as Normal, so the next start is not minimized.
            ss.WindowState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            ss.FontSize = Font.Size;
            try
            {
                // A failed save is shown, but the window still closes.
                ss.Save();
            }
            catch (Exception ex)
            {
                MessageBox2.ShowError(this, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Each field takes the helper's return value.
                dialogOpen = IDisposableEx.Dispose(dialogOpen);
                dialogAdd = IDisposableEx.Dispose(dialogAdd);
                dialogSave = IDisposableEx.Dispose(dialogSave);
                dialogOptions = IDisposableEx.Dispose(dialogOptions);
            }
        }

        /// <summary>
        /// The HTML file that a Word document is converted to: outputFolder\name\name_raw.htm,
        /// where name is the document's base name. The base name is kept, since the title and the
        /// links into the document are taken from it; a folder that exists already gets a number
        /// (name2, name3, ...). The folder is created here, which reserves it for the caller.
        /// </summary>
        internal static FileInfo GetNonExistingHtmlFile(FileInfo wordFile, string outputFolder)
        {
            // Only the base name is used, so "Guide.docx" gives folder "Guide" and file
            // "Guide_raw.htm".
            string name = Path.GetFileNameWithoutExtension(wordFile.Name);
            // The lock makes the check and the folder creation one step among threads of this
            // process.
            lock (htmlFileLock)
            {
                string folder = Path.Combine(outputFolder, name);
                // A file with the name counts as taken too: with "Guide" taken, "Guide2" is tried,
                // then "Guide3".
                for (int i = 2; Directory.Exists(folder) || File.Exists(folder); i++)
                    folder = Path.Combine(outputFolder, name + i);
                // Creating the folder right away means the next caller sees it and picks another
                // number.
                Directory.CreateDirectory(folder);
                return new FileInfo(Path.Combine(folder, name + "_raw.htm"));
            }
        }

        /// <summary>
        /// Removes the empty folders under folder, deepest first, so nested empty folders go too.
        /// The folder itself and every folder that holds a file stay. It never throws: it runs
        /// while cleaning up after a run, where an error would hide the run's own.
        /// </summary>
        internal static void DeleteEmptyDirectories(string folder)
        {
            try
            {
                // Empty, null or missing folders are ignored.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                foreach (string dir in Directory.GetDirectories(folder))
                {
                    // Children are handled first, so a folder that held only empty folders is
                    // empty by the time it is checked.
                    DeleteEmptyDirectories(dir);
                    try
                    {
                        // Any entry, file or folder that could not be removed, keeps the folder;
                        // the inner catch lets one failure pass without stopping its siblings.
                        if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
