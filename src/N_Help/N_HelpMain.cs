/*
 * Runs the help builder either as a window or, when given arguments, as a one-shot command that
 * builds and compiles one CHM document for each listed output file. Execute loops over the output
 * files, and Append spreads each file's entries over worker threads, then blocks until they
 * finish. Each ProcessList thread turns Word documents into HTML and hands every file to a shared
 * GlobalProgress. GlobalProgress works under one lock and appends the files to the document in
 * their listed order, whatever order the threads finish in, then releases the waiting Append
 * through a ManualResetEvent. Errors found on a thread are stored and rethrown by Append after the
 * wait.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Timers;
using System.Text;

using Quarelix.Core.IO;
using Quarelix.Core.Utils;
using Quarelix.Core.Interop.Word;
using Quarelix.Core.UI;
using Quarelix.NüHelp.CHM;

namespace Quarelix.NüHelp
{
    static class NüHelpMain
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any argument selects batch mode. The process then ends with exit code 0 on success
            // or 1 on any exception, and the main window is never shown.
            if (args.Length > 0)
            {
                int exitCode = 0;
                string msg = "";
                // These display times are used when parsing fails before the project list can
                // supply its own. A negative time from the list suppresses the matching message
                // box.
                int successBoxMillis = 5000;
                int errorBoxMillis = 5000;
                try
                {
                    ProjectList pList = ProjectList.Parse(args);
                    successBoxMillis = pList.SuccessBoxMillis;
                    errorBoxMillis = pList.ErrorBoxMillis;
                    Execute(pList, Settings.Default);
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                    Console.WriteLine(ex.Message);
                    exitCode = 1;
                }

                if (exitCode == 0)
                {
                    if (successBoxMillis >= 0) MessageBox2.Show("Success.", System.Windows.Forms.Application.ProductName, successBoxMillis);
                }
                else
                {
                    if (errorBoxMillis >= 0) MessageBox2.Show("Error: " + msg, System.Windows.Forms.Application.ProductName, errorBoxMillis);
                }

                // Main returns void, so the process exits here to hand the exit code to whoever
                // started it.
                Environment.Exit(exitCode);
            }
            else
            {
                // Without arguments the interactive window runs instead.
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                System.Windows.Forms.Application.Run(new NüHelpForm());
            }
        }

        private static bool IsDoc(FileInfo f)
        {
            // Leading dots are stripped and the comparison ignores case, so "Report.DOCX" counts
            // as a Word document while ".docm" or a file without an extension does not.
            string type = f.Extension.TrimStart(new char[] { '.' });
            return String.Compare(type, "doc", true) == 0 || String.Compare(type, "docx", true) == 0;
        }

        public static void Append(int numThreads, ProjectList.OutputFile of, CHMDocument doc, Settings settings, List<string> tempFiles, ThreadController tcon)
        {
            // A thread count below one is treated as one, which also keeps the modulo below from
            // dividing by zero.
            if (numThreads < 1) numThreads = 1;

            // Converted HTML files are written into this folder, so it must exist before any
            // thread starts.
            if (!Directory.Exists(settings.OutputFolder)) Directory.CreateDirectory(settings.OutputFolder);

            // GlobalProgress sets this event either when every entry has been appended or when all
            // threads have ended. Append blocks on it below.
            ManualResetEvent mre = new ManualResetEvent(false);
            GlobalProgress gp = new GlobalProgress(tcon, of.Entries, doc, settings, tempFiles, mre);
            
            List<ProcessList> pList = new List<ProcessList>();
            for (int i = 0; i < numThreads; i++)
            {
                ProcessList tr = new ProcessList(gp);
                pList.Add(tr);
                gp.processList.Add(tr);
            }

            // Word documents and other files are dealt round-robin with separate counters, so the
            // slow Word conversions are spread evenly. With two threads and entries doc, html,
            // doc, doc, html, thread 0 gets entries 0, 1 and 3, and thread 1 gets entries 2 and 4.
            int d = 0;
            int c = 0;
            for (int i = 0; i < of.Entries.Count; i++)
            {
                ProjectList.Entry x = of.Entries[i];
                FileInfo f = x.ContentFile;
                if (IsDoc(f))
                {
                    pList[d % numThreads].list.Add(x);
                    d++;
                }
                else
                {
                    pList[c % numThreads].list.Add(x);
                    c++;
                }
            }

            // Threads with no entries are never started. CheckAllThreadsDone skips them because
            // their list is empty.
            foreach (ProcessList p in pList)
            {
                if (p.list.Count > 0) p.StartThread();
            }

            mre.WaitOne();

            // A missing topic node recorded by GlobalProgress is reported first. After that comes
            // the first thread exception, taken in thread order.
            if (gp.ErrorMessage != null) throw new ArgumentException(gp.ErrorMessage);

            foreach (ProcessList p in pList)
            {
                if (p.Error != null) throw p.Error;
            }
        }

        /// <summary>
        /// Converts and compiles every output file. The window passes its controller, so a stop
        /// ends the run before the next compile, and a writer for the compiler's messages, which
        /// otherwise go to the console.
        /// </summary>
        public static void Execute(ProjectList projectList, Settings current, ThreadController tcon = null, TextWriter log = null)
        {
            if (log == null) log = Console.Out;
            foreach (ProjectList.OutputFile of in projectList.OutputFiles)
            {
                // Settings loaded here replace current, so they also apply to any later output
                // file that names no settings file.
                if (of.SettingsFile != null)
                {
                    string iniFile = of.SettingsFile.FullName;
                    if (!File.Exists(iniFile)) throw new ArgumentException("Cannot find Ini file: " + iniFile);
                    current = SettingsBase.FromXML<Settings>(iniFile, (Encoding)null, (XmlSerializer)null);
                }

                // Each output file gets its own document and its own list of temporary files.
                List<string> tempFiles = new List<string>();
                CHMDocument doc = new CHMDocument();
                try
                {
                    Append(projectList.NumThreads, of, doc, current, tempFiles, tcon);
                    // A stop leaves without compiling. The finally block still removes temporary
                    // files.
                    if (tcon != null && tcon.IsStopRequested) return;

                    bool hideHeaders = current.BlankHeaders == BlankHeader.HideInTOC || current.BlankHeaders == BlankHeader.HideInTOCLinked;
                    // Headers and footers are updated in every case except a single entry whose
                    // blank headers are to be hidden.
                    if (of.Entries.Count > 1 || !hideHeaders) doc.UpdateHeadersAndFooters(hideHeaders, null);

                    string output = "";
                    List<string> warnings = new List<string>();
                    // The compiler's text output and warnings are logged whether or not it
                    // succeeds.
                    bool success = CHMCompile.Compile(doc, current, SharedSettings.Default.HHCExePath, out output, warnings);
                    log.WriteLine(output);
                    if (warnings.Count > 0)
                    {
                        log.WriteLine();
                        log.WriteLine("Warning messages:");
                        foreach (string w in warnings)
                            log.WriteLine(w);
                    }

                    // The exception message carries the compiler output, so the reason reaches the
                    // batch error box and exit path.
                    if (!success) throw new ArgumentException("Could not create CHM file for: " + of.RawArg + Environment.NewLine + output);
                }
                finally
                {
                    // Cleanup runs after success, failure or stop alike, and only when the
                    // settings ask for it.
                    if (current.DeleteTempFiles)
                    {
                        doc.DeleteAllFiles();
                        foreach (string file in tempFiles)
                            File.Delete(file);
                        NüHelpForm.DeleteEmptyDirectories(current.OutputFolder);
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all worker threads of one Append call. It puts their results back into the
        /// original entry order and decides when Append may continue.
        /// </summary>
        class GlobalProgress
        {
            public IThreadController tcon;
            CHMDocument doc;
            public Settings settings;
            List<string> tempFiles;

            /// <summary>
            /// Maps each entry to its position in the output file, which is also its slot in queue.
            /// </summary>
            Dictionary<ProjectList.Entry, int> indexDict = new Dictionary<ProjectList.Entry, int>();

            /// <summary>
            /// Lock object guarding count, queue, numDone, the document, the matcher and tempFiles
            /// for every thread.
            /// </summary>
            object dummy = new object();
            /// <summary>
            /// Number of leading queue slots already appended to the document. The next append
            /// always starts at this slot.
            /// </summary>
            int numDone = 0;
            Q[] queue;

            /// <summary>
            /// Holds the nodes appended so far, so a later entry can find its topic parent among
            /// them.
            /// </summary>
            CHMNodeTopicMatcher matcher = new CHMNodeTopicMatcher();

            ManualResetEvent mre = null;

            int count = 0;

            string mu;
            public string ErrorMessage { get { return mu; } set { mu = value; } }

            public List<ProcessList> processList = new List<ProcessList>();

            /// <summary>
            /// One converted file waiting in its slot until every earlier entry has been appended.
            /// </summary>
            class Q
            {
                public ProjectList.Entry e;
                public FileInfo htmlFile;
                public Encoding readEncoding;
                public int index;
            }

            public GlobalProgress(IThreadController tcon, List<ProjectList.Entry> list, CHMDocument doc, Settings settings, List<string> tempFiles, ManualResetEvent mre)
            {
                this.tcon = tcon;
                this.doc = doc;
                this.settings = settings;
                this.tempFiles = tempFiles;
                this.mre = mre;

                queue = new Q[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    ProjectList.Entry e = list[i];
                    indexDict[e] = i;
                }
            }

            public void Process(ProjectList.Entry e2, FileInfo htmlFile, Encoding readEncoding)
            {
                lock (dummy)
                {
                    // Counts arrivals in any order and is used only for the progress text.
                    count++;
                    if (tcon != null) tcon.SetProgress(StringEx.Format2("Done loading file {0} of {1} name {2}.", count, queue.Length, e2.ContentFile.Name), count, queue.Length);

                    FileInfo f = e2.ContentFile;
                    // Only HTML produced from Word documents is temporary. Other files are the
                    // user's own and are never listed for deletion.
                    if (IsDoc(f)) tempFiles.Add(htmlFile.FullName);

                    int index = indexDict[e2];
                    queue[index] = new Q() { e = e2, htmlFile = htmlFile, index = index, readEncoding = readEncoding };


                    // Appends filled slots starting at the first one not yet appended, and stops
                    // at the first gap. With three entries finishing in the order 2, 0, 1: entry 2
                    // is only stored; entry 0 is appended and the loop stops at empty slot 1;
                    // entry 1 then appends both 1 and 2.
                    for (int i = numDone; i < queue.Length; i++)
                    {
                        Q q = queue[i];
                        if (q == null) break;
                        ProjectList.Entry e = q.e;

                        CHMNode parent = null;
                        // A topic must name a node that an earlier entry has already appended,
                        // which in-order appending makes possible.
                        if (!String.IsNullOrEmpty(e.Topic))
                        {
                            string topic = e.Topic;
                            parent = matcher.FindNode(topic);
                            if (parent == null)
                            {
                                ErrorMessage = "The document cannot be appended because the node does not exist: " + topic;
                                if (tcon != null) tcon.RequestStop(ErrorMessage);
                                
                                // The loop ends without advancing numDone, so this slot and all
                                // later slots are never appended.
                                break;
                            }
                        }

                        CHMAppendResult appendRet = doc.AppendHtmlFile(q.htmlFile, settings, parent, q.readEncoding, tempFiles, null, e.ContentFile, e.InsertPosition);
                        // Registers the new nodes so that later entries can use them as topic
                        // parents.
                        matcher.Append(appendRet.AllNodes);
                        numDone++;
                    }

                    // After a stop, the caller is released by CheckAllThreadsDone once every thread
                    // has ended, so that none still works on the document.
                    if (numDone == queue.Length)
                    {
                        mre.Set();
                    }
                }
            }

            /// <summary>
            /// Each thread calls this as it ends. The event is set once every thread that had
            /// entries reports IsDone, which releases Append after a stop or a thread exception
            /// even when not all entries were appended.
            /// </summary>
            public void CheckAllThreadsDone()
            {
                lock (dummy)
                {
                    bool all = true;
                    foreach (ProcessList p in processList)
                    {
                        if (!p.IsDone && p.list.Count > 0)
                        {
                            all = false;
                            break;
                        }
                    }
                    if (all) mre.Set();
                }
            }
        }

        /// <summary>
        /// One worker thread's share of the entries, with its own Word instance and its own error
        /// slot.
        /// </summary>
        class ProcessList : IDisposable
        {
            public void Dispose()
            {
                if (_word != null) _word.Dispose();
                _word = null;
            }

            System.Exception mv;
            public System.Exception Error { get { return mv; } set { mv = value; } }

            public GlobalProgress GlobalProgress = null;
            public List<ProjectList.Entry> list = new List<ProjectList.Entry>();
            Word _word = null;
            Thread t = null;
            public bool IsDone = false;

            /// <summary>
            /// Word is started on the first Word document this thread meets. A thread with only
            /// HTML files never starts it, and each thread has its own instance.
            /// </summary>
            public Word WordApp { get { if (_word == null) _word = new Word(); return _word; } }

            public ProcessList(GlobalProgress gp) { GlobalProgress = gp; }

            public void StartThread()
            {
                t = new Thread(new ParameterizedThreadStart(
                  delegate(object o)
                  {
                      ProcessList p = (ProcessList)o;
                      try
                      {
                          IThreadController tcon = p.GlobalProgress.tcon;
                          Settings settings = p.GlobalProgress.settings;

                          foreach (ProjectList.Entry e in this.list)
                          {
                              if (tcon != null)
                              {
                                  // Waits while paused. A stop is checked only between entries, so
                                  // a conversion already running finishes first.
                                  tcon.CheckSuspended();
                                  if (tcon.IsStopRequested) break;
                              }

                              Encoding readEncoding = null;
                              FileInfo f = e.ContentFile;
                              FileInfo htmlFile = null;

                              if (IsDoc(f))
                              {
                                  // Word documents are saved as new HTML files under the output
                                  // folder, and the returned encoding tells Process how to read
                                  // them. Other files are appended as they are, with no encoding
                                  // given.
                                  htmlFile = NüHelpForm.GetNonExistingHtmlFile(f, settings.OutputFolder);
                                  readEncoding = CHMCompile.SaveWordToHtml2(f, htmlFile, settings.WordVisible, WordApp);
                              }
                              else
                              {
                                  htmlFile = f;
                              }

                              p.GlobalProgress.Process(e, htmlFile, readEncoding);
                          }
                      }
                      catch (Exception ex)
                      {
                          // The exception skips this thread's remaining entries. Append rethrows
                          // it after the wait.
                          Error = ex;
                      }
                      // Word is released and IsDone is set before CheckAllThreadsDone runs, so
                      // this thread already counts as finished in that check.
                      Dispose();
                      IsDone = true;
                      p.GlobalProgress.CheckAllThreadsDone();
                  }
                ));
                // As a background thread, a worker still running does not keep the process alive.
                t.IsBackground = true;
                t.Start(this);
            }
        }
        
    }
}
