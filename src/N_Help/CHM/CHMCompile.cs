/*
 * Builds a compiled HTML Help file from a CHMDocument. It writes the project (.hhp), contents
 * (.hhc) and optional index (.hhk) files into the output folder and runs hhc.exe on the project
 * file. Compile drives the whole path: it resolves the target with GetCHMFile, flattens node index
 * entries, optionally writes a C# constants file, and fills in the options and windows. It then
 * writes the three inputs, runs an optional pre-compile process and the compiler, removes the
 * temporary files and appends the compiler output to a log. ToHHCXMLElement and ToIndexHhk build
 * the contents and index as XML trees of UL, LI, OBJECT and param elements, which are then wrapped
 * in HTML text, while GetRelativePath turns absolute paths into the relative form those files use.
 * SaveWordToHtml2 separately converts a Word document to filtered HTML and reports its text
 * encoding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Quarelix.Core.Interop.Word;
using System.Xml;
using Quarelix.Core.IO;

namespace Quarelix.NüHelp.CHM
{
    /// <summary>
    /// Holds only static methods and no fields, so each call works solely from the settings and
    /// document passed in.
    /// </summary>
    public class CHMCompile
    {
        /// <summary>
        /// Resolves where the .chm goes: CompiledFile names a file, or a folder when it does not
        /// end in .chm, and in the folder case the file name comes from the document title. One
        /// leading slash or backslash is dropped so "\help" counts as relative to OutputFolder
        /// instead of rooted, while a UNC start such as "\\server" is kept. Example: CompiledFile
        /// "out", title "My Guide.doc", OutputFolder "C:\build" gives "C:\build\out\My Guide.chm".
        /// </summary>
        public static FileInfo GetCHMFile(Settings s, CHMDocument doc)
        {
            CHMOptions o = s.CHMOptions;

            string compiledFile = o.CompiledFile;

            // make sure to allow the user to use forward or backslash
            if (compiledFile.StartsWith("\\") && !compiledFile.StartsWith("\\\\"))
                compiledFile = compiledFile.TrimStart('\\');
            else if (compiledFile.StartsWith("/") && !compiledFile.StartsWith("//"))
                compiledFile = compiledFile.TrimStart('/');

            if (!compiledFile.EndsWith(".chm", StringComparison.InvariantCultureIgnoreCase)) // not equal to ".chm"
            {
                string title = doc.Title;
                // An empty title falls back to Help.chm; otherwise the title's extension is
                // removed and the rest trimmed before .chm is added.
                if (title.Length == 0)
                    compiledFile = Path.Combine(compiledFile, "Help.chm"); // put compiled file name in folder specified above
                else
                    compiledFile = Path.Combine(compiledFile, Path.GetFileNameWithoutExtension(title).Trim() + ".chm"); // put compiled file name in folder specified above
            }
            if (!Path.IsPathRooted(compiledFile)) // path is not rooted: c:\dir or \\path\to\unc or \dir
                compiledFile = Path.Combine(s.OutputFolder, compiledFile);  // path is relative, must combine with base folder

            return new FileInfo(compiledFile);
        }

        /// <summary>
        /// Applies the same leading-slash handling as GetCHMFile without any file naming:
        /// "/logs/err.txt" becomes OutputFolder\logs\err.txt, and a rooted name is returned as it
        /// is.
        /// </summary>
        private static string GetPath(string outputFolder, string name)
        {
            string path = name;

            // make sure to allow the user to use forward or backslash
            if (path.StartsWith("\\") && !path.StartsWith("\\\\"))
                path = path.TrimStart('\\');
            else if (path.StartsWith("/") && !path.StartsWith("//"))
                path = path.TrimStart('/');

            if (!Path.IsPathRooted(path)) // path is not rooted: c:\dir or \\path\to\unc or \dir
                path = Path.Combine(outputFolder, path);  // path is relative, must combine with base folder

            return path;
        }

        /// <summary>
        /// Compile step 1: build the input files for hhc.exe and execute it.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool Compile(CHMDocument doc, Settings s, string hhcExePath, out string compilerMessages, List<string> warningMessages)
        {
            // The result only says whether the .chm exists once hhc.exe has finished; the
            // compiler's exit code is never read, so callers should also look at compilerMessages.
            compilerMessages = "";

            if (!File.Exists(hhcExePath))
                throw new ArgumentException("Compiler exe file does not exist: " + hhcExePath);

            if (string.IsNullOrEmpty(s.OutputFolder))
                throw new ArgumentException("Output folder must be specified.");

            List<CHMNode> nodes = doc.GetAllNodes();
            // The settings are cloned before anything is changed, because this method later
            // assigns CompiledFile, Title, DefaultTopic, ContentsFile, IndexFile, ErrorLogFile,
            // HHPAppendText and window paths on the options it reads from s.
            s = s.Clone<Settings>(null);
            
            CHMOptions o = s.CHMOptions;

            // The .chm folder and the output folder are both created if absent, since they differ
            // whenever CompiledFile is rooted somewhere else.
            FileInfo compiledFile = CHMCompile.GetCHMFile(s, doc);
            if (!Directory.Exists(compiledFile.Directory.FullName))
                Directory.CreateDirectory(compiledFile.Directory.FullName);
            if (!Directory.Exists(s.OutputFolder))
                Directory.CreateDirectory(s.OutputFolder);
            // An existing .chm is deleted up front when overwriting is allowed, so the File.Exists
            // check at the end reports this run's output and not an older file.
            if (File.Exists(compiledFile.FullName))
            {
                if (s.OverwriteExistingCHM)
                    File.Delete(compiledFile.FullName);
                else
                    throw new ArgumentException("A chm file already exists in that folder: " + compiledFile.FullName);
            }

            // copy additional files to output dir
            string dir = s.OutputFolder;
            FileInfo src, dst;
            // Extra files are copied flat into the output folder by file name, replacing any file
            // of the same name; their source folders are not kept.
            foreach (string fn in s.ExtraFiles)
            {
                src = new FileInfo(fn);
                dst = new FileInfo(Path.Combine(dir, Path.GetFileName(src.Name)));
                File.Copy(src.FullName, dst.FullName, true);
            }

            // baseName names the three temporary compiler inputs, so "Guide.chm" gives Guide.hhp,
            // Guide.hhc and Guide.hhk in the output folder; it is also the fallback title.
            string baseName = Path.GetFileNameWithoutExtension(compiledFile.Name);

            // temporarily write these files so we can make hhc.exe
            // This file contains instructions for making the CHM
            o.CompiledFile = compiledFile.FullName;

            FileInfo hhpFile = new FileInfo(Path.Combine(dir, baseName + ".hhp"));
            FileInfo hhcFile = new FileInfo(Path.Combine(dir, baseName + ".hhc"));
            FileInfo hhkFile = new FileInfo(Path.Combine(dir, baseName + ".hhk"));

            // Index entries from all nodes are flattened into one list. An entry whose Keywords is
            // null is used as it is, while otherwise each keyword returned by CHMIndexEntry.Split
            // with the KeywordsDelim characters becomes its own entry pointing at the same Local,
            // so two keywords yield two index lines.
            List<CHMIndexEntry> indexEntries = new List<CHMIndexEntry>();

            foreach (CHMNode node in nodes)
            {
                List<CHMIndexEntry> list = node.IndexEntries;
                foreach (CHMIndexEntry item in list)
                {
                    string keywords = item.Keywords;
                    if (keywords == null) // null is differentiated from empty string
                        indexEntries.Add(item);
                    else
                    {
                        string[] words = CHMIndexEntry.Split(keywords, s.KeywordsDelim.ToCharArray());
                        foreach (string word in words)
                        {
                            // The new entry gets only Text and Local from the original; its other
                            // properties, such as categories or bookmark, are not copied over.
                            CHMIndexEntry ie = new CHMIndexEntry() { Text = word };
                            ie.Local = item.Local;
                            indexEntries.Add(ie);
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(o.Title))
                o.Title = baseName;

            // The C# file path follows the .chm rules: without a .cs ending it is a folder and the
            // file is named after baseName with spaces removed ("My Guide" gives MyGuide.cs), and
            // a relative path goes under OutputFolder. A null CSharpFilename becomes "", which
            // puts the file directly in OutputFolder.
            if (s.CreateCSharpFile)
            {
                string csFilename = s.CSharpFilename ?? "";

                // make sure to allow the user to use forward or backslash
                if (csFilename.StartsWith("\\") && !csFilename.StartsWith("\\\\"))
                    csFilename = csFilename.TrimStart('\\');
                else if (csFilename.StartsWith("/") && !csFilename.StartsWith("//"))
                    csFilename = csFilename.TrimStart('/');

                if (!csFilename.EndsWith(".cs", StringComparison.InvariantCultureIgnoreCase)) // not equal to ".cs"
                    csFilename = Path.Combine(csFilename, baseName.Replace(" ", "") + ".cs"); // put compiled file name in folder specified above
                if (!Path.IsPathRooted(csFilename)) // path is not rooted: c:\dir or \\path\to\unc or \dir
                    csFilename = Path.Combine(s.OutputFolder, csFilename);  // path is relative, must combine with base folder
                
                FileInfo csFile = new FileInfo(csFilename);
                if (!Directory.Exists(csFile.Directory.FullName))
                    Directory.CreateDirectory(csFile.Directory.FullName);
                if (!Directory.Exists(csFile.Directory.FullName))
                    Directory.CreateDirectory(csFile.Directory.FullName);

                // The .cs file name without extension and the resolved .chm file are handed to the
                // generator, which reports its warnings into warningMessages.
                string integrateCode = doc.GetCSharpConstantDefinitionsCode(s.CSharpNamespace, Path.GetFileNameWithoutExtension(csFile.Name), compiledFile, warningMessages);
                File.WriteAllText(csFile.FullName, integrateCode);
            }

            // write h
            if (indexEntries.Count > 0)
            {
                Encoding e = Encoding.GetEncoding(s.HHKEncoding);

                XmlDocument doc2 = ToIndexHhk(indexEntries);

                // Only the content of the <hhk> root, the top UL, is taken, because that root is
                // just a container for building the tree and is not part of the index format.
                string strInner = doc2.DocumentElement.InnerXml; // half the file
                
                // The index is assembled as text: an HTML shell, a site-properties OBJECT carrying
                // the index font when a family name is set, then the list, all written in the
                // HHKEncoding code page.
                string str = "<HTML><HEAD></HEAD><BODY>\r\n";

                str += "<OBJECT type=\"text/site properties\">\r\n";
                if (!string.IsNullOrEmpty(o.IndexFont.FamilyName))
                    str += "<param name=\"Font\" value=\"" + o.IndexFont.ToString() + "\">\r\n";
                str += "</OBJECT>\r\n";

                str += strInner;
                str += "\r\n</BODY></HTML>";
                File.WriteAllText(hhkFile.FullName, str, e);
            }

            // write c
            o.ContentsFile = hhcFile.FullName;
            o.IndexFile = indexEntries.Count > 0 ? hhkFile.FullName : null;
            // An empty default topic becomes the Local of the first node in document order, or ""
            // when there are no nodes; a given one is combined with the output folder, which
            // leaves it unchanged if already rooted. Either way it is made relative further down.
            if (string.IsNullOrEmpty(o.DefaultTopic))
                o.DefaultTopic = nodes.Count > 0 ? nodes[0].Local : "";
            else
                o.DefaultTopic = Path.Combine(dir, o.DefaultTopic);
            // With no windows configured, a window named main is created and made the default, so
            // the project always has a window for the home page, contents and index.
            if( o.Windows.Count == 0 ) {
                o.DefaultWindow = "main";
                CHMWindow w = CHMWindow.CreateDefaultWindow(o.DefaultTopic, o.Title, o.DefaultWindow);
                w.IndexFile = hhkFile.FullName;
                w.TOCFile = hhcFile.FullName;
                o.Windows.Add(w);
            }
            CHMWindow w2 = null;
            // Every window is pointed at this run's contents file and, only when an index was
            // written, the index file, replacing whatever the settings held. The window named as
            // DefaultWindow is picked, and if several share that name the last one wins.
            foreach (CHMWindow item in o.Windows)
            {
                CHMWindow win = item;
                win.TOCFile = o.ContentsFile;
                win.IndexFile = indexEntries.Count > 0 ? hhkFile.FullName : null;
                if (win.Name == o.DefaultWindow)
                    w2 = win;
            }
            // When no window matched DefaultWindow, the first window becomes the target; only if
            // it has no name is it renamed main and DefaultWindow set to match.
            if (w2 == null)
            {
                w2 = o.Windows[0];
                if (string.IsNullOrEmpty(w2.Name))
                {
                    w2.Name = "main"; // name element cannot be null in XML
                    o.DefaultWindow = "main";
                }
            }
            // The chosen window takes the default topic as home page only when it has none of its
            // own.
            if (string.IsNullOrEmpty(w2.HomeFile))
                w2.HomeFile = o.DefaultTopic;

            // The log path is resolved and kept in a local before ErrorLogFile is cleared, so the
            // .hhp written below carries no log setting; this method appends the compiler output
            // to that log itself after hhc.exe has finished.
            FileInfo errorLogFile = !string.IsNullOrEmpty(o.ErrorLogFile) ? new FileInfo(GetPath(s.OutputFolder, o.ErrorLogFile)) : null;
            o.ErrorLogFile = ""; // set true filename later in this method

            // relative paths must not start with a path separator or any slashes, none
            // full path names are not allowed
            // all regardless of output directory
            if (!string.IsNullOrEmpty(o.DefaultTopic))
                o.DefaultTopic = GetRelativePath(s.OutputFolder, o.DefaultTopic, true);

            // Window file names containing a colon or a slash are treated as paths and made
            // relative to the output folder with backslashes, while plain names such as
            // "index.htm" stay as they are. Such a path has to be absolute here, since
            // GetRelativePath builds a Uri from it.
            char[] chars = { ':', '/', '\\' };
            foreach (CHMWindow item in o.Windows)
            {
                CHMWindow win = item;
                if (!string.IsNullOrEmpty(win.DefaultFile) && win.DefaultFile.IndexOfAny(chars) >= 0)
                    win.DefaultFile = GetRelativePath(s.OutputFolder, win.DefaultFile, true);
                if (!string.IsNullOrEmpty(win.HomeFile) && win.HomeFile.IndexOfAny(chars) >= 0)
                    win.HomeFile = GetRelativePath(s.OutputFolder, win.HomeFile, true);
            }

            // The append text is normalized to CRLF: "a\r\nb\nc" first loses every \r and then
            // each \n becomes \r\n, giving "a\r\nb\r\nc", so mixed endings never turn into \r\r\n.
            // The project text itself comes from the options' ToString.
            Encoding e2 = Encoding.GetEncoding(s.HHPEncoding);

            // write hhp
            o.HHPAppendText = o.HHPAppendText.Replace("\r", "").Replace("\n", "\r\n");
            using (var sw = new StreamWriter(hhpFile.FullName, false, e2))
                sw.WriteLine(o.ToString());

            // The contents are built as an XML tree under a temporary <hhc> root and later written
            // as text; node paths are made relative to the output folder, and any leading out of
            // it are gathered in badFilePaths.
            XmlDocument doc3 = new XmlDocument();
            doc3.AppendChild(doc3.CreateElement("hhc"));

            List<string> badFilePaths = new List<string>();
            ToHHCXMLElement(doc.Nodes, doc3.DocumentElement, s.OutputFolder, o.TOCDefaultFolderImage, o.TOCDefaultItemImage, s.BlankHeaders, badFilePaths);

            Encoding e3 = Encoding.GetEncoding(s.HHCEncoding);
            using (var sw = new StreamWriter(hhcFile.FullName, false, e3))
            {
                sw.WriteLine("<HTML><HEAD></HEAD><BODY>");

                // write out a grouping
                sw.WriteLine("<OBJECT type=\"text/site properties\">");
                if (!string.IsNullOrEmpty(o.TOCBackgroundColor))
                    sw.WriteLine(string.Format("<param name=\"Background\" value=\"{0}\">", o.TOCBackgroundColor));
                if (!string.IsNullOrEmpty(o.TOCForegroundColor))
                    sw.WriteLine(string.Format("<param name=\"Foreground\" value=\"{0}\">", o.TOCForegroundColor));
                if (!string.IsNullOrEmpty(o.TOCFont.FamilyName))
                    sw.WriteLine("<param name=\"Font\" value=\"" + o.TOCFont.ToString() + "\">");
                // Window and tree-view style flags share one Window Styles value, so they are
                // joined with a bitwise OR and written in hex; a zero result writes no param at
                // all.
                int ws = (o.TOCWindowStyles | o.TOCTreeViewStyles);
                if (ws != 0)
                    sw.WriteLine("<param name=\"Window Styles\" value=\"" + CHMWindow.hex(ws) + "\">");
                if (o.TOCWindowExStyles != 0)
                    sw.WriteLine("<param name=\"ExWindow Styles\" value=\"" + CHMWindow.hex(o.TOCWindowExStyles) + "\">");
                sw.WriteLine("</OBJECT>");
                // write out the actual table of contents
                string strc = XmlDocumentEx.ToStringFormatted(doc3, 1, '\t', false);

                // The formatted XML puts each item's OBJECT on the line after its <LI>. This loop
                // copies the text up to and including each <LI> and then skips the whitespace
                // after it, so "<LI>\n\t\t<OBJECT" becomes "<LI><OBJECT". pos marks where the next
                // copy starts, and the tail after the last <LI> is appended once the loop ends.
                var sb = new StringBuilder();
                int pos = 0, pos2 = 0;
                while ((pos2 = strc.IndexOf("<LI>", pos)) >= 0) // position of first node element in this loop
                {
                    sb.Append(strc.Substring(pos, pos2 + 4 - pos));
                    pos2 = pos2 + 4; // move past search token
                    for (int i = pos2; i < strc.Length; i++)
                    {
                        char ch = strc[i];
                        if (char.IsWhiteSpace(ch))
                            pos2++; // move past whitespace
                        else
                            break;
                    }
                    pos = pos2;
                }
                sb.Append(strc.Substring(pos));
                strc = sb.ToString();

                sw.WriteLine(strc);

                sw.WriteLine("</BODY></HTML>");
            }

            // pre-compile process
            AdvancedOptions opt = s.AdvancedOptions;
            // A tokens file is written only when both a file name and token text are set, in its
            // own code page, and it exists before the pre-compile process starts.
            if (!string.IsNullOrEmpty(opt.OutputTokensFilename) && !(string.IsNullOrEmpty(opt.OutputTokens)))
            {
                string outputTokensFilename = GetPath(s.OutputFolder, opt.OutputTokensFilename);
                string tokensStr = CHMDocument.TokensToString(opt, doc.GetAllNodes());
                FileInfo finfo = new FileInfo(outputTokensFilename);
                if (!Directory.Exists(finfo.Directory.FullName))
                    Directory.CreateDirectory(finfo.Directory.FullName);
                File.WriteAllText(finfo.FullName, tokensStr, Encoding.GetEncoding(opt.OutputEncodingCodePage));
            }

            // The pre-compile process runs hidden in the folder that holds hhc.exe and is waited
            // for. A non-zero exit code stops the build with an exception before hhc.exe starts,
            // and the temporary input files stay in place.
            if( !string.IsNullOrEmpty(opt.PrecompileProcess) ) {
                var psi0 = new System.Diagnostics.ProcessStartInfo(opt.PrecompileProcess, opt.PrecompileProcessArguments);
                psi0.WorkingDirectory = new FileInfo(hhcExePath).Directory.FullName;
                psi0.UseShellExecute = false;
                psi0.CreateNoWindow = true;
                psi0.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                using (var proc0 = System.Diagnostics.Process.Start(psi0))
                {
                    proc0.WaitForExit();
                    if( proc0.ExitCode != 0 )
                        throw new ArgumentException("Pre-compile process exit code is non-zero: " + proc0.ExitCode);
                }
            }

            // The project path is quoted so a path with spaces stays one argument. Standard output
            // is read to the end before WaitForExit, because waiting first could block once the
            // output pipe fills.
            var psi = new System.Diagnostics.ProcessStartInfo(hhcExePath, "\"" + hhpFile.FullName + "\"");
            psi.WorkingDirectory = new FileInfo(hhcExePath).Directory.FullName;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            using (var process = System.Diagnostics.Process.Start(psi))
            {
                // A compiler that has already ended cannot be lowered, and needs not be.
                try { process.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch (InvalidOperationException) { }
                compilerMessages = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            compilerMessages = compilerMessages.Replace("\r\r", "\r"); // I saw this once, just cleanup

            // Contents paths that lead outside the output folder are listed after the compiler's
            // own messages, one path per line.
            if (badFilePaths.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("\nError: Bad File Paths:");
                foreach (string bpath in badFilePaths)
                    sb.Append("\n" + bpath);

                compilerMessages += sb.ToString();
            }

            // The three inputs are removed only after hhc.exe has exited, since it reads them; the
            // .hhk may never have been written, hence each existence check.
            if (s.DeleteTempFiles)
            {
                if (File.Exists(hhpFile.FullName)) File.Delete(hhpFile.FullName);
                if (File.Exists(hhcFile.FullName)) File.Delete(hhcFile.FullName);
                if (File.Exists(hhkFile.FullName)) File.Delete(hhkFile.FullName);
            }

            // write the compiler txt file
            if (errorLogFile != null)
            {
                // Each run is appended to the log with a dashed separator after it, so earlier
                // runs are kept; any failure while creating the folder or writing is rethrown as
                // an ArgumentException naming the log path.
                try
                {
                    if (!Directory.Exists(errorLogFile.Directory.FullName))
                        Directory.CreateDirectory(errorLogFile.Directory.FullName);
                    File.AppendAllText(errorLogFile.FullName, compilerMessages + "----------" + Environment.NewLine);
                }
                catch
                {
                    throw new ArgumentException("Cannot write to log file: " + errorLogFile.FullName);
                }
            }

            return File.Exists(compiledFile.FullName);
        }

        /// <summary>
        /// Write a node and its children to the XML document as a hhc element.
        /// </summary>
        private static void ToHHCXMLElement(List<CHMNode> nodes, XmlElement RootElement, string dir, int DefaultFolderImage, int DefaultItemImage,
            BlankHeader BlankHeaders, List<string> badFilePaths)
        {
            // Each call adds one UL for a list of siblings under RootElement. The recursive call
            // receives that UL, so a child list becomes a UL right after its parent's LI inside
            // the same UL, which is how hhc lists nest. An empty list returns early and writes no
            // UL.
            if (nodes == null || nodes.Count == 0)
                return;
            XmlDocument doc = RootElement.OwnerDocument;
            XmlElement ul = doc.CreateElement("UL");
            RootElement.AppendChild(ul);

            foreach (CHMNode n in nodes)
            {
                // Under either hide mode, a node with an empty name is left out together with all
                // its children, because the recursion below is skipped too.
                if (n.Name.Length == 0 && (BlankHeaders == BlankHeader.HideInTOCLinked || BlankHeaders == BlankHeader.HideInTOCNotLinked))
                    continue;

                XmlElement li = doc.CreateElement("LI");
                ul.AppendChild(li);

                XmlElement obj = doc.CreateElement("OBJECT");
                li.AppendChild(obj);
                obj.SetAttribute("type", "text/sitemap");
                CHMCompile.AddParamElement(obj, "Name", n.Name);
                if (!string.IsNullOrEmpty(n.Local))
                {
                    string path = GetRelativePath(dir, n.Local); // don't use backslash, will cause trouble with hhc.exe
                    // A relative path starting with .. points outside the output folder; it is
                    // still written, but is also recorded so Compile can report it.
                    if (path.StartsWith(".."))
                        badFilePaths.Add(path);
                    CHMCompile.AddParamElement(obj, "Local", path);
                }
                if (!string.IsNullOrEmpty(n.ImageNumber))
                    CHMCompile.AddParamElement(obj, "ImageNumber", n.ImageNumber);
                else
                {
                    // if the node has a blank header show a different icon depending
                    // if the node has a non-blank child
                    bool hasNonBlankChild = false;
                    // Without an explicit image, a node shows the folder image when at least one
                    // child would appear with a name, or when blank headers are shown in the TOC;
                    // otherwise it shows the item image, as does any node with no children.
                    foreach (CHMNode child in n.ChildNodes)
                    {
                        if (child.Name.Length > 0 || BlankHeaders == BlankHeader.ShowInTOC)
                        {
                            hasNonBlankChild = true;
                            break;
                        }
                    }
                    CHMCompile.AddParamElement(obj, "ImageNumber", hasNonBlankChild ? "" + DefaultFolderImage : "" + DefaultItemImage);
                }
                if (n.ChildNodes.Count > 0)
                    ToHHCXMLElement(n.ChildNodes, ul, dir, DefaultFolderImage, DefaultItemImage, BlankHeaders, badFilePaths);
            }
        }

        /// <summary>
        /// Splits at the last '=' into a name and a target: "Tools=tools.htm" gives name "Tools"
        /// and Local "tools.htm", "a=b=c" gives name "a=b" and Local "c", and text with no '=' is
        /// all name with an empty Local.
        /// </summary>
        private static CHMCategory CreateCategory(string s)
        {
            int i = s.LastIndexOf('=');
            string name = s;
            string local = "";
            if (i >= 0)
            {
                name = s.Substring(0, i).Trim();
                local = s.Substring(i + 1).Trim();
            }
            return new CHMCategory() { Name = name, Local = local };
        }

        /// <summary>
        /// Turns the flat entries into a tree of categories and returns it as an &lt;hhk&gt; XML
        /// document whose one UL holds the index. Categories is split on ',' into paths and each
        /// path on '|' into levels, so "Tools|Editors,Help" files the entry under Tools &gt;
        /// Editors and also under Help. Names match without regard to case, and any level not yet
        /// present is created.
        /// </summary>
        public static XmlDocument ToIndexHhk(List<CHMIndexEntry> list)
        {
            // build the tree structure from the list
            List<object> ieOrCatRootNodes = new List<object>();

            foreach (CHMIndexEntry ie in list)
            {
                if (ie.DisplayName == null) // see ie.IsIndexDisplayed for more info
                    continue;

                string[] catsArray = ie.Categories.Split(new char[] { ',' });

                Hashtable h = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                foreach (string displayName in catsArray)
                {
                    string[] names = displayName.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (names.Length > 0)
                    {
                        CHMCategory cat = CreateCategory(names[0]);
                        bool found = false;
                        foreach (object o in ieOrCatRootNodes)
                        {
                            if (o is CHMCategory && string.Compare(((CHMCategory)o).Name, cat.Name, true) == 0) // ignore case
                            {
                                cat = (CHMCategory)o;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            // add a new root element
                            ieOrCatRootNodes.Add(cat);
                        }

                        // Each deeper level is looked up among the current category's children;
                        // when names are duplicated, the last match is used.
                        for (int i = 1; i < names.Length; i++)
                        {
                            CHMCategory cat2 = CreateCategory(names[i]);
                            found = false;
                            foreach (CHMCategory c2 in cat.Children)
                            {
                                if (string.Compare(c2.Name, cat2.Name, true) == 0) // ignore case
                                {
                                    cat2 = c2;
                                    found = true; // don't break, let it go to the end just in case there are duplicates
                                }
                            }
                            if (!found)
                                cat.Children.Add(cat2);
                            cat = cat2;
                        }

                        // The entry is added to its leaf category at most once, even when the same
                        // path appears twice in Categories.
                        if (!cat.Entries.Contains(ie))
                            cat.Entries.Add(ie);
                    }
                    else
                    {
                        // An empty category segment, such as when Categories is "", places the
                        // entry directly at the root of the index.
                        ieOrCatRootNodes.Add(ie);
                    }
                }
            }

            // re-sort and print HTML
            ieOrCatRootNodes.Sort();

            // Root entries and categories were sorted together with the default comparer, so their
            // order comes from their own comparison. Each one becomes an LI, or an LI followed by
            // a nested UL, in a single UL under the <hhk> root.
            XmlDocument doc2 = new XmlDocument();
            doc2.AppendChild(doc2.CreateElement("hhk")); // not valid XHTML
            XmlElement RootElement2 = doc2.DocumentElement;

            XmlElement ul = doc2.CreateElement("UL");
            RootElement2.AppendChild(ul);

            foreach (object o in ieOrCatRootNodes)
            {
                if (o is CHMIndexEntry)
                    ul.AppendChild(ToLI((CHMIndexEntry)o, doc2));
                else
                    ToLI((CHMCategory)o, ul, doc2);
            }

            return doc2;
        }

        /// <summary>
        /// Appends the category's LI to ulParent and then, when it has subcategories or entries, a
        /// sibling UL holding them, all sorted together. A category always needs a Local, so
        /// about:blank is used when none is set, and a Local that ends in neither .htm nor .html
        /// gets .html added ("tools" becomes "tools.html").
        /// </summary>
        private static XmlElement ToLI(CHMCategory cat, XmlElement ulParent, XmlDocument doc)
        {
            XmlElement li = doc.CreateElement("LI");
            XmlElement obj = doc.CreateElement("OBJECT");
            obj.SetAttribute("type", "text/sitemap");

            if (ulParent != null)
                ulParent.AppendChild(li);
            li.AppendChild(obj);

            string local = "about:blank"; // required for categories 

            if (!string.IsNullOrEmpty(cat.Local))
            {
                local = cat.Local;
                if (!local.EndsWith(".htm", StringComparison.InvariantCultureIgnoreCase) && !local.EndsWith(".html", StringComparison.InvariantCultureIgnoreCase)) // .html is not standard, but proly works
                    local += ".html";
            }

            CHMCompile.AddParamElement(obj, "Name", cat.Name);
            CHMCompile.AddParamElement(obj, "Local", local);

            ArrayList list = new ArrayList();
            list.AddRange(cat.Children);
            list.AddRange(cat.Entries);
            list.Sort();

            if (list.Count > 0)
            {
                XmlElement subul = doc.CreateElement("UL");
                if (ulParent != null)
                    ulParent.AppendChild(subul);
                foreach (object o in list)
                {
                    if (o is CHMIndexEntry)
                        subul.AppendChild(ToLI((CHMIndexEntry)o, doc));
                    else
                        ToLI((CHMCategory)o, subul, doc);
                }
            }

            return li;
        }

        /// <summary>
        /// Builds one index line. Local keeps only the file name of the entry's path plus its
        /// bookmark, so "sub\page.htm" with bookmark "#top" becomes "page.htm#top".
        /// </summary>
        private static XmlElement ToLI(CHMIndexEntry ie, XmlDocument doc)
        {
            XmlElement li = doc.CreateElement("LI");
            XmlElement obj = doc.CreateElement("OBJECT");
            obj.SetAttribute("type", "text/sitemap");

            li.AppendChild(obj);

            CHMCompile.AddParamElement(obj, "Name", ie.DisplayName);
            
            // The entry.Local String is a complete or partial file path, followed by an optional bookmark
            if (!string.IsNullOrEmpty(ie.Local))
                CHMCompile.AddParamElement(obj, "Local", Path.GetFileName(ie.Local) + ie.Bookmark);
            
            if (!string.IsNullOrEmpty(ie.SeeAlso))
                CHMCompile.AddParamElement(obj, "See Also", ie.SeeAlso);

            return li;
        }

        private static void Append(List<CHMIndexEntry> list, XmlElement ul)
        {
            XmlDocument doc = ul.OwnerDocument;
            foreach (CHMIndexEntry entry in list)
            {
                XmlElement li = ToLI(entry, doc);
                
                // into hhk file
                ul.AppendChild(li);
            }
        }

        /// <summary>
        /// Name and value are set as attributes, so quotes and ampersands in them are escaped when
        /// the XML is written out.
        /// </summary>
        private static void AddParamElement(XmlElement element, string strName, string strValue)
        {
            XmlElement param = element.OwnerDocument.CreateElement("param");
            param.SetAttribute("name", strName);
            param.SetAttribute("value", strValue);
            element.AppendChild(param);
        }

        /// <summary>
        /// Works through Uri, so fn must be an absolute path or the Uri constructor throws. The
        /// base gets a trailing separator because Uri treats a last segment without one as a file
        /// name; with "C:\out\" and "C:\out\a\b.htm" the result is "a/b.htm". The result is
        /// unescaped so "%20" turns back into a space, and useBackslash swaps forward slashes for
        /// the platform separator.
        /// </summary>
        public static string GetRelativePath(string baseFolder, string fn, bool useBackslash = false)
        {
            Uri fileUri = new Uri(fn);

            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar; // required so the relative path doesn't end with .., messes up the CHM file completely

            Uri baseUri = new Uri(baseFolder);

            string relativePath = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString());

            if (useBackslash)
                relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

            return relativePath;
        }

        /// <summary>
        /// Opens a Word document read-only, saves it as filtered HTML at htmlFile and returns an
        /// Encoding built from the document's text-encoding code page. The source file and the
        /// target folder must both exist. A Word instance is created and disposed here only when
        /// none is passed in.
        /// </summary>
        public static Encoding SaveWordToHtml2(FileInfo docFile, FileInfo htmlFile, bool visible, Word wordApp = null)
        {
            if (!File.Exists(docFile.FullName))
                throw new ArgumentException("Word document file '" + docFile.FullName + "' does not exist.");

            {
                string outputFolder = htmlFile.Directory.FullName;
                if (!Directory.Exists(outputFolder))
                    throw new ArgumentException("Output folder '" + outputFolder + "' does not exist.");
            }

            bool isAppCreated = false;
            if (wordApp == null)
            {
                isAppCreated = true;
                wordApp = new Word();
            }

            int encodingCodePage = 1252; // Windows-1252, Western European (Windows)
            WordDocument doc = null;
            
            try
            {
                wordApp.Visible = visible;
                doc = wordApp.Documents.Open(docFile.FullName, ReadOnly:true, AddToRecentFiles:false);
                // The document's text encoding is read before saving, and its numeric value is
                // what the returned Encoding is built from.
                encodingCodePage = (int)doc.TextEncoding;

                doc.SaveAs(htmlFile.FullName,
                    FileFormat: WdSaveFormat.wdFormatFilteredHTML,
                    AddToRecentFiles: false);

                doc.Close();

                if (isAppCreated)
                    wordApp.Dispose();
            }
            finally
            {
                // Errors during cleanup are swallowed so they cannot replace an exception thrown
                // while opening or saving.
                try
                {
                    if (isAppCreated)
                        wordApp.Dispose();
                    // A Word instance passed in stays open, but not with the document in it.
                    else if (doc != null && !doc.IsDisposed)
                        doc.Close();
                }
                catch { }
            }

            Encoding myCustomEncoding = null;
            // Only a value in 0..65535 is looked up as a code page; anything else, such as a
            // negative value from the cast, makes the method return null.
            if (encodingCodePage >= 0 && encodingCodePage <= 65535)
                myCustomEncoding = Encoding.GetEncoding(encodingCodePage);

            return myCustomEncoding;
        }
    }
}
