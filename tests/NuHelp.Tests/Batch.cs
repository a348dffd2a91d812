using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Quarelix.NüHelp;

namespace NuHelp.Tests
{
    /// <summary>
    /// A folder of its own for one batch run: documents, settings that keep the temporary files,
    /// and the compiler stand-in.
    /// </summary>
    class Batch
    {
        public readonly string Dir;
        public readonly string Out;
        public readonly Settings Settings;

        public static readonly string RepoRoot = FindRoot();

        static string FindRoot()
        {
            DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "NuHelp.sln"))) d = d.Parent;
            return d.FullName;
        }

        public Batch(string name)
        {
            Dir = Path.Combine(Path.GetTempPath(), "nuhelp-tests", name);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            Out = Path.Combine(Dir, "out");
            Settings = Settings.Load(Path.Combine(Dir, "none.ini"));
            Settings.OutputFolder = Out;
            Settings.DeleteTempFiles = false;
            SharedSettings.Default.HHCExePath = Path.Combine(RepoRoot, "stubs", "hhc", "hhc");
        }

        public string Doc(string name, string body)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, "<html><head><title>" + name + "</title></head><body>\n" + body + "\n</body></html>");
            return path;
        }

        public void Run(params string[] args)
        {
            NüHelpMain.Execute(ProjectList.Parse(new[] { "-Path:" + Dir }.Concat(args).ToArray()), Settings);
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Out, name));
        }

        /// <summary>
        /// The Name values of a contents or index file, with "[" and "]" for the opening and
        /// closing of each nested list.
        /// </summary>
        public string Names(string file)
        {
            return string.Join(" ", Regex.Matches(Read(file), "name=\"Name\" value=\"([^\"]*)\"|<UL>|</UL>")
                .Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value == "<UL>" ? "[" : "]"));
        }
    }
}
