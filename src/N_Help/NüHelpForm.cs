using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using Quarelix.Core.UI;
using Quarelix.Core.Utils;

namespace Quarelix.NüHelp
{
    /// <summary>
    /// The main window, opened when the program starts without arguments. It also holds the file
    /// helpers that the batch run uses for Word documents and temporary folders.
    /// </summary>
    public class NüHelpForm : Form2, IHelpFile
    {
        /// <summary>
        /// Guards the check-and-create of GetNonExistingHtmlFile across worker threads.
        /// </summary>
        private static readonly object htmlFileLock = new object();

        public string HelpFile { get { return HelpConstants.CHMFile; } }

        public NüHelpForm()
        {
            Text = Application.ProductName;
            Icon = Properties.Resources.NüHelp;
        }

        /// <summary>
        /// The HTML file that a Word document is converted to: outputFolder\name\name_raw.htm,
        /// where name is the document's base name. The base name is kept, since the title and the
        /// links into the document are taken from it; a folder that exists already gets a number
        /// (name2, name3, ...). The folder is created here, which reserves it for the caller.
        /// </summary>
        internal static FileInfo GetNonExistingHtmlFile(FileInfo wordFile, string outputFolder)
        {
            string name = Path.GetFileNameWithoutExtension(wordFile.Name);
            lock (htmlFileLock)
            {
                string folder = Path.Combine(outputFolder, name);
                for (int i = 2; Directory.Exists(folder) || File.Exists(folder); i++)
                    folder = Path.Combine(outputFolder, name + i);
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
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                foreach (string dir in Directory.GetDirectories(folder))
                {
                    DeleteEmptyDirectories(dir);
                    try
                    {
                        if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
