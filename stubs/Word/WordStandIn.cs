// Stand-in for Microsoft Word's "Word.Application" COM class, which these machines do not have.
// NüHelp reaches Word only through late binding (Quarelix.Core.Interop.Word); this class serves
// every member that the wrapper calls: Visible, Build, Quit, Documents (Open, Add, Count, Item from
// 1), Document (TextEncoding, SaveAs2/SaveAs, Close, MailMerge) and MailMerge (OpenDataSource,
// Destination, Execute). The work goes to LibreOffice, with a user folder of its own for each
// instance, so that several threads can convert at once: Open converts the document to an HTML page
// (soffice --headless --convert-to html); SaveAs copies that page for HTML, and has the document
// converted for doc, docx, rtf, txt or pdf. A mail merge to a new document adds a copy of the main
// document. Parameters are objects with defaults, as COM's are: an omitted one comes as
// Type.Missing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WordStandIn
{
    [ProgId("Word.Application")]
    public class Application
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "WordStandIn-" + Guid.NewGuid().ToString("N"));
        private string build = null;

        public Application()
        {
            Documents = new Documents(this);
        }

        public bool Visible { get; set; }

        public Documents Documents { get; private set; }

        /// <summary>
        /// The version of the LibreOffice that does the work.
        /// </summary>
        public string Build
        {
            get
            {
                if (build == null) build = Soffice("--version").Trim();
                return build;
            }
        }

        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            foreach (Document d in Documents.Open_.ToArray())
                d.Close(SaveChanges, OriginalFormat, RouteDocument);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Runs soffice with this instance's own user folder and returns what it printed; a
        /// failure throws with its messages.
        /// </summary>
        internal string Soffice(string arguments)
        {
            string profile = new Uri(Path.Combine(Folder, "profile")).AbsoluteUri;
            var psi = new ProcessStartInfo("soffice", "--headless \"-env:UserInstallation=" + profile + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process p = Process.Start(psi))
            {
                string errors = null;
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) errors += e.Data + "\n"; };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new COMException("soffice " + arguments + " failed: " + errors + output);
                return output;
            }
        }
    }

    public class Documents
    {
        internal readonly Application app;
        internal readonly List<Document> Open_ = new List<Document>();

        internal Documents(Application app)
        {
            this.app = app;
        }

        public int Count { get { return Open_.Count; } }

        /// <summary>
        /// The open documents, counted from 1 as Word counts them.
        /// </summary>
        public Document this[int Index] { get { return Open_[Index - 1]; } }

        /// <summary>
        /// A new blank document; the template and the other choices are not used.
        /// </summary>
        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            string dir = NewFolder();
            string html = Path.Combine(dir, "Document" + (Open_.Count + 1) + ".html");
            File.WriteAllText(html, "<html><body></body></html>");
            return Added(new Document(this, dir, html, html));
        }

        internal string NewFolder()
        {
            string dir = Path.Combine(app.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal Document Added(Document d)
        {
            Open_.Add(d);
            return d;
        }

        /// <summary>
        /// Opens the document by converting it to HTML in a folder of this instance; only the
        /// file name is used.
        /// </summary>
        public Document Open(object FileName = null, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null, object OpenAndRepair = null,
            object DocumentDirection = null, object NoEncodingDialog = null, object XMLTransform = null)
        {
            string file = (string)FileName;
            if (!File.Exists(file))
                throw new COMException("Word cannot find the file: " + file);
            string dir = NewFolder();
            app.Soffice("--convert-to html --outdir \"" + dir + "\" \"" + file + "\"");
            string html = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + ".html");
            if (!File.Exists(html))
                throw new COMException("LibreOffice did not convert " + file);
            return Added(new Document(this, dir, file, html));
        }
    }

    public class Document
    {
        /// <summary>
        /// The formats of WdSaveFormat, besides HTML, that LibreOffice writes, by their extension.
        /// </summary>
        private static readonly Dictionary<int, string> formats = new Dictionary<int, string>
        {
            { 0, "doc" }, { 2, "txt" }, { 6, "rtf" }, { 12, "docx" }, { 16, "docx" }, { 17, "pdf" },
        };

        private readonly Documents owner;
        private readonly string dir;
        private readonly string source;
        private readonly string html;
        private int? textEncoding = null;

        /// <summary>
        /// source is the file that the document was opened from, or its HTML page when it has no
        /// other.
        /// </summary>
        internal Document(Documents owner, string dir, string source, string html)
        {
            this.owner = owner;
            this.dir = dir;
            this.source = source;
            this.html = html;
            MailMerge = new MailMerge(this);
        }

        public MailMerge MailMerge { get; private set; }

        /// <summary>
        /// The code page last set, or else that of the HTML that was written: the charset that its
        /// meta tag names. Typed object, as a COM variant, so that an enum value is taken too.
        /// </summary>
        public object TextEncoding
        {
            set { textEncoding = Convert.ToInt32(value); }
            get
            {
                if (textEncoding != null) return textEncoding.Value;
                Match m = Regex.Match(File.ReadAllText(html), "charset=[\"']?([\\w-]+)", RegexOptions.IgnoreCase);
                return m.Success ? System.Text.Encoding.GetEncoding(m.Groups[1].Value).CodePage : System.Text.Encoding.UTF8.CodePage;
            }
        }

        /// <summary>
        /// Saves as HTML (wdFormatHTML 8 or wdFormatFilteredHTML 10): the converted page under the
        /// given name, with its images beside it. The formats of the table above are converted by
        /// LibreOffice; without a format, the file name's extension names it.
        /// </summary>
        public void SaveAs2(object FileName = null, object FileFormat = null, object LockComments = null, object Password = null,
            object AddToRecentFiles = null, object WritePassword = null, object ReadOnlyRecommended = null, object EmbedTrueTypeFonts = null,
            object SaveNativePictureFormat = null, object SaveFormsData = null, object SaveAsAOCELetter = null, object Encoding = null,
            object InsertLineBreaks = null, object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null,
            object CompatibilityMode = null)
        {
            SaveAs(FileName, FileFormat, LockComments, Password, AddToRecentFiles, WritePassword, ReadOnlyRecommended,
                EmbedTrueTypeFonts, SaveNativePictureFormat, SaveFormsData, SaveAsAOCELetter, Encoding,
                InsertLineBreaks, AllowSubstitutions, LineEnding, AddBiDiMarks);
        }

        public void SaveAs(object FileName = null, object FileFormat = null, object LockComments = null, object Password = null,
            object AddToRecentFiles = null, object WritePassword = null, object ReadOnlyRecommended = null, object EmbedTrueTypeFonts = null,
            object SaveNativePictureFormat = null, object SaveFormsData = null, object SaveAsAOCELetter = null, object Encoding = null,
            object InsertLineBreaks = null, object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null)
        {
            string target = Path.GetFullPath((string)FileName);
            int format = FileFormat is int ? (int)FileFormat : -1;
            string ext = Path.GetExtension(target).TrimStart('.');
            if (format == 8 || format == 10)
            {
                foreach (string f in Directory.GetFiles(dir))
                {
                    string to = f == html ? target : Path.Combine(Path.GetDirectoryName(target), Path.GetFileName(f));
                    File.Copy(f, to, true);
                }
                return;
            }
            if (format != -1 && !formats.TryGetValue(format, out ext))
                throw new COMException("The Word stand-in does not save format " + format);
            string saved = Path.Combine(dir, "saved");
            // An HTML page is read as a text document, so that every text format can be written.
            owner.app.Soffice((source == html ? "\"--infilter=HTML (StarWriter)\" " : "") + "--convert-to " + ext
                + " --outdir \"" + saved + "\" \"" + source + "\"");
            File.Copy(Path.Combine(saved, Path.GetFileNameWithoutExtension(source) + "." + ext), target, true);
        }

        /// <summary>
        /// Opens a copy of this document as a further document.
        /// </summary>
        internal Document Copy()
        {
            string to = owner.NewFolder();
            foreach (string f in Directory.GetFiles(dir))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            string copy = Path.Combine(to, Path.GetFileName(html));
            return owner.Added(new Document(owner, to, source == html ? copy : source, copy));
        }

        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            owner.Open_.Remove(this);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Merges to a new document only (wdSendToNewDocument 0), and only once a data source is
    /// open; the result is a copy of the main document.
    /// </summary>
    public class MailMerge
    {
        private readonly Document main;
        private string dataSource = null;
        private int destination = 0;

        internal MailMerge(Document main)
        {
            this.main = main;
        }

        /// <summary>
        /// Typed object, as a COM variant, so that an enum value is taken too.
        /// </summary>
        public object Destination
        {
            get { return destination; }
            set { destination = Convert.ToInt32(value); }
        }

        public void OpenDataSource(object Name = null, object Format = null, object ConfirmConversions = null, object ReadOnly = null,
            object LinkToSource = null, object AddToRecentFiles = null, object PasswordDocument = null, object PasswordTemplate = null,
            object Revert = null, object WritePasswordDocument = null, object WritePasswordTemplate = null, object Connection = null,
            object SQLStatement = null, object SQLStatement1 = null, object OpenExclusive = null, object SubType = null)
        {
            dataSource = (string)Name;
        }

        public void Execute(object Pause = null)
        {
            if (dataSource == null)
                throw new COMException("The document is not a mail merge main document: no data source is open.");
            if (destination != 0)
                throw new COMException("The Word stand-in merges to a new document only, not to destination " + destination);
            main.Copy();
        }
    }
}
