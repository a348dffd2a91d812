/*
 * Holds the per-user application settings: window geometry and state, recent file lists with their
 * limits, font size, the hhc.exe path, source folders and thread count. A static constructor loads
 * Default from SettingsBase.DefaultFilePath the first time the class is used. Load reads the XML
 * file when it exists and falls back to a new instance when the file is missing or cannot be
 * parsed. It then resets values that are out of range. FindHHCExePath and ProgramFilesx86 look for
 * the HTML Help Workshop compiler in the Program Files folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Quarelix.Core.IO;

namespace Quarelix.NüHelp
{
  public class SharedSettings : Quarelix.Core.IO.SettingsBase
  {
    public static SharedSettings Default = null;

    /// <summary>
    /// Runs once, before the first access to any static member, so Default is always loaded before
    /// it is read.
    /// </summary>
    static SharedSettings()
    {
      string filename = Quarelix.Core.IO.SettingsBase.DefaultFilePath;
      Default = Load(filename);
    }

    public static SharedSettings Load(string filename)
    {
      SharedSettings s = null;

      // A missing file leads straight to a new instance; a file that fails to parse also leaves s
      // null, because the catch swallows the exception.
      if (File.Exists(filename))
      {
        // exception could be thrown if xml is corrupt
        try
        { s = Quarelix.Core.IO.SettingsBase.FromXML<SharedSettings>(filename, null, null); }
        catch { }

        // A loaded path that no longer exists is searched for again; if the search finds nothing,
        // the stale path is kept.
        if (s != null && !File.Exists(s.HHCExePath))
          FindHHCExePath(s);
      }

      if (s == null)
      {
        s = new SharedSettings();
        FindHHCExePath(s);
      }

      // Records the source file even when a new instance was created, so the settings stay tied to
      // the same path.
      s.FilePath = filename;

      // Zero width or height, from the file or otherwise, is reset to 1000 by 600.
      if (s.WindowW == 0) s.WindowW = 1000;
      if (s.WindowH == 0) s.WindowH = 600;

      if (s.RecentFiles == null)
        s.RecentFiles = new List<string>();

      // A limit of zero or less becomes 10.
      if (s.MaxRecentFiles <= 0)
        s.MaxRecentFiles = 10;

      if (s.MaxRecentIniFiles <= 0)
        s.MaxRecentIniFiles = 10;

      // The constructor never sets FontSize, so a new instance starts at 0, and any value below 6
      // takes the system menu font size.
      if (s.FontSize < 6)
        s.FontSize = SystemFonts.MenuFont.Size;

      return s;
    }

    private List<string> recentFiles;
    public List<string> RecentFiles { get { return recentFiles; } set { recentFiles = value; } }

    private int maxRecentFiles;
    public int MaxRecentFiles { get { return maxRecentFiles; } set { maxRecentFiles = value; } }

    private List<string> recentIniFiles;
    public List<string> RecentIniFiles { get { return recentIniFiles; } set { recentIniFiles = value; } }

    private int maxRecentIniFiles;
    public int MaxRecentIniFiles { get { return maxRecentIniFiles; } set { maxRecentIniFiles = value; } }

    private float fontSize;
    public float FontSize { get { return fontSize; } set { fontSize = value; } }

    private int windowX;
    public int WindowX { get { return windowX; } set { windowX = value; } }

    private int windowY;
    public int WindowY { get { return windowY; } set { windowY = value; } }

    private int windowH;
    public int WindowH { get { return windowH; } set { windowH = value; } }

    private int windowW;
    public int WindowW { get { return windowW; } set { windowW = value; } }

    private FormWindowState windowState;
    public FormWindowState WindowState { get { return windowState; } set { windowState = value; } }

    private string hhcExePath;
    public string HHCExePath { get { return hhcExePath; } set { hhcExePath = value; } }

    private string sourceFolder;
    public string SourceFolder { get { return sourceFolder; } set { sourceFolder = value; } }

    private string sourceFolderIni;
    public string SourceFolderIni { get { return sourceFolderIni; } set { sourceFolderIni = value; } }

    private string sourceFolderBatch;
    public string SourceFolderBatch { get { return sourceFolderBatch; } set { sourceFolderBatch = value; } }

    private int numThreads;
    public int NumThreads { get { return numThreads; } set { numThreads = value; } }

    public SharedSettings()
    {
      WindowW = 1000;
      WindowH = 600;
      WindowState = FormWindowState.Normal;
      RecentFiles = new List<string>();
      RecentIniFiles = new List<string>();
      MaxRecentFiles = 10;
      MaxRecentIniFiles = 10;

      // A default compiler location; Load replaces it when FindHHCExePath finds hhc.exe elsewhere.
      HHCExePath = @"C:\Program Files\HTML Help Workshop\hhc.exe";
      NumThreads = 3;
    }

    private static void FindHHCExePath(SharedSettings s)
    {
      string programFilesX86 = ProgramFilesx86() ?? ""; // null where the variable is not set, as on Linux
      string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

      // With an empty first part, Path.Combine returns the relative path alone, which File.Exists
      // resolves against the current directory.
      string hhcInProgramFilesX86 = Path.Combine(programFilesX86, "HTML Help Workshop\\hhc.exe");
      string hhcInProgramFiles = Path.Combine(programFiles, "HTML Help Workshop\\hhc.exe");

      // The x86 folder is checked first; if neither file exists, HHCExePath keeps its current
      // value.
      if (File.Exists(hhcInProgramFilesX86))
        s.HHCExePath = hhcInProgramFilesX86;
      else if (File.Exists(hhcInProgramFiles))
        s.HHCExePath = hhcInProgramFiles;
    }

    // http://stackoverflow.com/questions/194157/c-how-to-get-program-files-x86-on-windows-vista-64-bit
    private static string ProgramFilesx86()
    {
      // An 8-byte IntPtr means a 64-bit process, and PROCESSOR_ARCHITEW6432 is set for a 32-bit
      // process on 64-bit Windows; in both cases the x86 folder has its own variable.
      if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
      {
        return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
      }

      // On 32-bit Windows, ProgramFiles is already the x86 folder.
      return Environment.GetEnvironmentVariable("ProgramFiles");
    }
  }
}
