// Stand-in for Microsoft Word's "Word.Application" COM class, which these machines do not have.
// NüHelp reaches Word only through late binding (Quarelix.Core.Interop.Word); this class serves
// the members that it calls to turn a document into HTML (Visible, Build, Documents.Open,
// Document.TextEncoding, SaveAs2/SaveAs, Close, Quit) and hands the conversion to LibreOffice:
// soffice --headless --convert-to html, with a user folder of its own for each instance, so that
// several threads can convert at once. Parameters are objects with defaults, as COM's are: an
// omitted one comes as Type.Missing.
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
        private readonly Application app;
        internal readonly List<Document> Open_ = new List<Document>();

        internal Documents(Application app)
        {
            this.app = app;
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
            string dir = Path.Combine(app.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            app.Soffice("--convert-to html --outdir \"" + dir + "\" \"" + file + "\"");
            string html = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + ".html");
            if (!File.Exists(html))
                throw new COMException("LibreOffice did not convert " + file);
            Document d = new Document(this, dir, html);
            Open_.Add(d);
            return d;
        }
    }

    public class Document
    {
        private readonly Documents owner;
        private readonly string dir;
        private readonly string html;

        internal Document(Documents owner, string dir, string html)
        {
            this.owner = owner;
            this.dir = dir;
            this.html = html;
        }

        /// <summary>
        /// The code page of the HTML that was written: the charset that its meta tag names.
        /// </summary>
        public int TextEncoding
        {
            get
            {
                Match m = Regex.Match(File.ReadAllText(html), "charset=[\"']?([\\w-]+)", RegexOptions.IgnoreCase);
                return m.Success ? System.Text.Encoding.GetEncoding(m.Groups[1].Value).CodePage : System.Text.Encoding.UTF8.CodePage;
            }
        }

        /// <summary>
        /// Saves as HTML (wdFormatHTML 8 or wdFormatFilteredHTML 10): the converted page under the
        /// given name, with its images beside it. Other formats are not served.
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
            int format = FileFormat is int ? (int)FileFormat : 0;
            if (format != 8 && format != 10)
                throw new COMException("The Word stand-in saves HTML only, not format " + format);
            string target = (string)FileName;
            string targetDir = Path.GetDirectoryName(Path.GetFullPath(target));
            foreach (string f in Directory.GetFiles(dir))
            {
                string to = f == html ? target : Path.Combine(targetDir, Path.GetFileName(f));
                File.Copy(f, to, true);
            }
        }

        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            owner.Open_.Remove(this);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
