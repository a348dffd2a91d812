/*
 * Models a batch run as a list of output files, each built from ordered content-file entries that
 * may carry a topic and insert position, plus shared box timings and a thread count. Parse turns a
 * batch file into that model in three steps: read the text, cut the first command line after the
 * .exe and split it into quoted tokens, then interpret the switch tokens in order. ToCommandLine
 * goes the other way and writes the same switches in the form Parse reads. In parsing, -Ini and
 * -Path are running state that applies to every later -File.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Quarelix.Core.IO;
using Quarelix.Core.Utils;

namespace Quarelix.NüHelp
{
    public class ProjectList
    {
        /// <summary>
        /// Set by -ErrorBox and -SuccessBox and written back by ToCommandLine; both default to
        /// 5000.
        /// </summary>
        public int ErrorBoxMillis = 5000;
        public int SuccessBoxMillis = 5000;
        /// <summary>
        /// Set by -NumThreads; stays 3 when that argument does not parse.
        /// </summary>
        public int NumThreads = 3;

        public FileInfo BatchFileSourceFile;
        public List<OutputFile> OutputFiles = new List<OutputFile>();

        public class OutputFile
        {
            public bool ActiveFile = false;
            public FileInfo SettingsFile = null;
            public List<Entry> Entries = new List<Entry>();
            /// <summary>
            /// Keeps the -File argument exactly as given, prefix included.
            /// </summary>
            public string RawArg = "";

            public void Add(FileInfo contentFile, string topic, InsertPosition insertPosition)
            {
                Entry entry = new Entry() { ContentFile = contentFile, Topic = topic, InsertPosition = insertPosition };
                Entries.Add(entry);
            }
        }

        public class Entry
        {
            public FileInfo ContentFile;
            /// <summary>
            /// Null when the file part had no '*'; otherwise non-empty, since Parse falls back to
            /// the file name.
            /// </summary>
            public string Topic;
            public InsertPosition InsertPosition;
            public override string ToString()
            {
                return ContentFile.Name;
            }
        }

        public static string ToCommandLine(ProjectList projectList)
        {
            StringBuilder sb = new StringBuilder();

            // Quoted only when it contains a space; either way Parse later skips past '.exe' and
            // the one character after it.
            string exePath = Application.ExecutablePath;
            if (exePath.IndexOf(' ') >= 0)
                sb.Append('"').Append(exePath).Append('"');
            else
                sb.Append(exePath);

            sb.Append(" -NumThreads:").Append(projectList.NumThreads);

            // Starts from the active settings file, so -Ini is written only when an output file
            // uses a different one, compared case-insensitively; each written path becomes current
            // because Parse applies -Ini to every later -File.
            string currentIniFilePath = Settings.Default.FilePath;

            foreach (OutputFile outputFile in projectList.OutputFiles)
            {
                if (outputFile.SettingsFile != null)
                {
                    string path = outputFile.SettingsFile.FullName;
                    if (string.Compare(currentIniFilePath, path, true) != 0)
                    {
                        if (path.IndexOf(' ') >= 0)
                            sb.Append(" \"-Ini:").Append(path).Append('"');
                        else
                            sb.Append(" -Ini:" + path);

                        currentIniFilePath = path;
                    }
                }

                var list = outputFile.Entries;
                // With two or more entries the shared folder is written once as -Path and stripped
                // from each entry, so C:\Docs\a.docx and C:\Docs\Sub\b.docx give -Path:C:\Docs,
                // a.docx and Sub\b.docx; a single entry keeps its full path.
                string commonDir = GetCommonFolder(list);

                if (commonDir.Length > 0)
                {
                    string t = commonDir.TrimEnd('\\');
                    // When quoting is needed the quotes wrap the whole token, dash included, e.g.
                    // "-Path:C:\My Docs"; Parse reads a quoted run as one token.
                    sb.Append(StringEx.Format2(" {0}-Path:{1}{0}",
                        t.IndexOf(' ') >= 0 ? "\"" : "",
                        t));
                }

                StringBuilder files = new StringBuilder();
                for (int i = 0; i < list.Count; i++)
                {
                    Entry entry = list[i];
                    if (i > 0)
                        files.Append("|");

                    string path = entry.ContentFile.FullName.Substring(commonDir.Length);
                    if (!string.IsNullOrEmpty(entry.Topic))
                    {
                        string topic = entry.Topic;
                        string insPos = "*";
                        // The marker after the path encodes the position: '*' for Nested, '*+' for
                        // Above, '*-' for Below.
                        if (entry.InsertPosition == InsertPosition.Above)
                            insPos = "*+";
                        else if (entry.InsertPosition == InsertPosition.Below)
                            insPos = "*-";
                        // The topic is left out when it equals the file name without extension,
                        // because Parse restores that name from an empty topic; intro.docx with
                        // topic Intro and Above is written as intro.docx*+.
                        if (string.Compare(topic, Path.GetFileNameWithoutExtension(entry.ContentFile.Name), true) == 0)
                        {
                            path = path + insPos;
                        }
                        else
                            path = path + insPos + topic;
                    }
                    files.Append(path);
                }
                string arg = files.ToString();
                // Entries are joined with '|' into one -File switch per output file; a space
                // anywhere in the list quotes the whole switch.
                sb.Append(StringEx.Format2(" {0}-File:{1}{0}",
                    arg.IndexOf(' ') >= 0 ? "\"" : "",
                    arg));
            }

            sb.Append(" -SuccessBox:").Append(projectList.SuccessBoxMillis);
            sb.Append(" -ErrorBox:").Append(projectList.ErrorBoxMillis);

            return sb.ToString();
        }

        /// <summary>
        /// Walks from the folder up to the root and reverses, so C:\Docs\Help gives C:, Docs, Help;
        /// slashes are trimmed because a root's name carries its separator.
        /// </summary>
        private static string[] ToArray(DirectoryInfo d)
        {
            List<string> list = new List<string>();
            while (d != null)
            {
                list.Add(d.Name.Trim('\\', '/'));
                d = d.Parent;
            }
            list.Reverse();
            return list.ToArray();
        }

        private static string GetCommonFolder(FileInfo f1, FileInfo f2)
        {
            // Compares folder names case-insensitively from the root down and stops at the first
            // mismatch, rebuilding the prefix with a separator after each name:
            // C:\Docs\Help\x.docx and C:\Docs\y.docx give C:\Docs\, and files on different drives
            // give an empty string.
            string[] a = ToArray(f1.Directory);
            string[] b = ToArray(f2.Directory);

            int n = Math.Min(a.Length, b.Length);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                if (string.Compare(a[i], b[i], true) != 0)
                {
                    break;
                }
                sb.Append(a[i]).Append(Path.DirectorySeparatorChar);
            }
            return sb.ToString();
        }

        private static string GetCommonFolder(List<Entry> list)
        {
            // Zero or one entries get no common folder, so a lone file keeps its absolute path.
            if (list.Count <= 1)
                return "";

            string commonDir = null;
            for (int i = 1; i < list.Count; i++)
            {
                // Only neighbouring entries are compared, and the shortest result is kept; that is
                // the folder all entries share, since entries linked by pairs that all share the
                // first k folder names share those names with each other. An empty result cannot
                // shrink further, so the loop stops.
                string s = GetCommonFolder(list[i].ContentFile, list[i - 1].ContentFile);
                if (i == 1)
                    commonDir = s;
                else if (s.Length < commonDir.Length)
                    commonDir = s;

                if (commonDir.Length == 0)
                {
                    break;
                }
            }

            return commonDir;
        }

        public static ProjectList Parse(FileInfo batFile)
        {
            // Reads the batch file as UTF-8 and records it as the source once parsing succeeds.
            Encoding enc = Encoding.UTF8;
            string s = File.ReadAllText(batFile.FullName, enc);
            ProjectList projectList = Parse(s);
            projectList.BatchFileSourceFile = batFile;
            return projectList;
        }

        public static ProjectList Parse(string text)
        {
            // The first '.exe', in any case, ends the program path; text before it is ignored, and
            // text without one is rejected.
            int startPos = text.IndexOf(".exe", StringComparison.InvariantCultureIgnoreCase);
            if (startPos < 0)
                throw new ArgumentException("Cannot find nuhelp.exe in batch file.");

            // Skips the four characters of '.exe' plus one more, which is the closing quote of a
            // quoted path or the space before the first argument.
            startPos += 5;
            // The line ends the arguments as the end of the text does, so the last one is kept.
            int lineEnd = startPos < text.Length ? text.IndexOfAny(new char[] { '\r', '\n' }, startPos) : -1;
            if (lineEnd >= 0) text = text.Substring(0, lineEnd);

            List<string> args = new List<string>();

            StringBuilder sb = new StringBuilder();
            bool inQuote = false;
            // Runs one step past the end with a space as sentinel, so a final unquoted token is
            // still flushed.
            for (int i = startPos; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : ' ';
                if (c == '\r' || c == '\n')
                {
                    break;
                }
                else if (c == '"')
                {
                    // A closing quote ends the token even with no following space, while an
                    // opening quote does not flush text before it, so abc"d e" reads as the single
                    // token abcd e.
                    if (inQuote)
                    {
                        string s = sb.ToString().Trim();
                        sb.Length = 0;
                        if (s.Length > 0)
                            args.Add(s);
                    }
                    inQuote = !inQuote;
                }
                else if (c == ' ')
                {
                    // Outside quotes a space ends the token, and runs of spaces add nothing
                    // because blank text is discarded.
                    if (inQuote)
                    {
                        sb.Append(' ');
                    }
                    else
                    {
                        string s = sb.ToString().Trim();
                        sb.Length = 0;
                        if (s.Length > 0)
                            args.Add(s);
                    }
                }
                else
                    sb.Append(c);
            }

            return Parse(args.ToArray());
        }

        public static ProjectList Parse(string[] args)
        {
            ProjectList projectList = new ProjectList();
            Settings settings = Settings.Default;
            string additionalPath = "";
            StringComparison stringComp = StringComparison.InvariantCultureIgnoreCase;

            string iniPath = null;

            // One output file exists from the start, so the first -File fills it; with no -File
            // the result holds a single output file with no entries.
            OutputFile outputFile = new OutputFile();
            projectList.OutputFiles.Add(outputFile);

            foreach (string arg in args)
            {
                if (arg.StartsWith("-SuccessBox:", stringComp))
                {
                    // int.TryParse writes its out argument even on failure, so an unparsable value
                    // sets the field to 0; NumberStyles.Any with the invariant culture accepts
                    // forms such as 5,000.
                    int.TryParse(arg.Substring(arg.IndexOf(':') + 1), NumberStyles.Any, CultureInfo.InvariantCulture, out projectList.SuccessBoxMillis);
                }
                else if (arg.StartsWith("-ErrorBox:", stringComp))
                {
                    int.TryParse(arg.Substring(arg.IndexOf(':') + 1), NumberStyles.Any, CultureInfo.InvariantCulture, out projectList.ErrorBoxMillis);
                }
                else if (arg.StartsWith("-NumThreads:", stringComp))
                {
                    // A value that fails to parse keeps the default count.
                    int numThreads;
                    if (int.TryParse(arg.Substring(arg.IndexOf(':') + 1), NumberStyles.Any, CultureInfo.InvariantCulture, out numThreads))
                        projectList.NumThreads = numThreads;
                }
                else if (arg.StartsWith("-Path:", stringComp))
                {
                    // Replaces any earlier -Path and affects only the -Ini and -File switches
                    // after it.
                    additionalPath = arg.Substring(6).Trim();
                }
                else if (arg.StartsWith("-Ini:", stringComp))
                {
                    string path = arg.Substring(5).Trim();
                    if (path.Length == 0)
                        throw new ArgumentException("-Ini argument is blank.");
                    // A path missing as given is tried under SettingsBase.DefaultFolder and then
                    // under the current -Path; if none exists it is kept unchanged and no error is
                    // raised here.
                    if (!File.Exists(path))
                    {
                        string s = Path.Combine(SettingsBase.DefaultFolder, path);
                        if (File.Exists(s))
                            path = s;
                        else
                        {
                            s = Path.Combine(additionalPath, path);
                            if (File.Exists(s))
                                path = s;
                        }
                    }
                    // Remembered and stamped on every later output file until another -Ini
                    // replaces it.
                    iniPath = path;
                }
                else if (arg.StartsWith("-File:", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Each -File starts a new output file unless the current one is still empty,
                    // as the initial one is.
                    if (outputFile.Entries.Count > 0)
                    {
                        outputFile = new OutputFile();
                        projectList.OutputFiles.Add(outputFile);
                    }

                    if (!string.IsNullOrEmpty(iniPath))
                        outputFile.SettingsFile = new FileInfo(iniPath);
                    string path = arg.Substring(6).Trim();
                    if (path.Length == 0)
                        throw new ArgumentException("-File argument is blank.");

                    outputFile.RawArg = arg;

                    // Entries are separated by '|'; empty pieces from doubled or trailing bars are
                    // dropped.
                    string[] files = path.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string f in files)
                    {
                        Entry entry = new Entry();
                        outputFile.Entries.Add(entry);

                        // The last '*' splits file from topic, and a '+' or '-' right after it
                        // selects Above or Below, otherwise Nested; Guide\intro.docx*+Getting
                        // Started gives Guide\intro.docx, Above and topic Getting-Started, since
                        // spaces become dashes.
                        int topicPos = f.LastIndexOf('*');
                        string fileName = f;
                        if (topicPos >= 0)
                        {
                            InsertPosition pos = InsertPosition.Nested;
                            fileName = f.Substring(0, topicPos);
                            string topic = f.Substring(topicPos + 1).Trim();
                            if (topic.StartsWith("+"))
                            {
                                topic = topic.Substring(1);
                                pos = InsertPosition.Above;
                            }
                            else if (topic.StartsWith("-"))
                            {
                                topic = topic.Substring(1);
                                pos = InsertPosition.Below;
                            }
                            if (topic.Length == 0)
                                topic = Path.GetFileNameWithoutExtension(fileName);

                            topic = topic.Replace(" ", "-");
                            entry.Topic = topic;
                            entry.InsertPosition = pos;
                        }
                        // Names with no ':' and no leading \\ are taken as relative and placed
                        // under the current -Path; drive-letter and UNC paths are used as given.
                        if (fileName.IndexOf(':') < 0 && !fileName.StartsWith(@"\\"))
                            fileName = Path.Combine(additionalPath, fileName);

                        entry.ContentFile = new FileInfo(fileName);
                    }
                }
                else
                {
                    // Every switch is matched by prefix without regard to case, so anything else,
                    // such as a bare file name, aborts the parse.
                    throw new ArgumentException("Unknown argument: " + arg);
                }
            }

            return projectList;
        }
    }
}
