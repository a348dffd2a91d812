/*
 * Holds the settings of an HTML Help project and renders them as the text of its .hhp project file
 * through ToString. Callers set the public fields and properties. The constructor turns full-text
 * search on, sets AutoTOC to -1 so no Auto TOC line is written, and creates empty lists for merge
 * files, alias maps and windows. ToString writes [OPTIONS] and then the [WINDOWS], [MERGE FILES],
 * [ALIAS] and [MAP] sections, each only when its list has items. It ends with HHPAppendText
 * exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Quarelix.NüHelp.CHM
{
	public class CHMOptions
	{
		public string CompiledFile = "";
		public string ContentsFile = "";
		public string IndexFile = "";
		public string DefaultWindow = "";
		public string DefaultTopic = "";
		public CHMFont DefaultFont = new CHMFont();
		/// <summary>
		/// Written as is after "Language=", so it holds the locale code and the language name in
		/// one string.
		/// </summary>
		public string Language = "0x0409 English - United States";
		public string Title = "";
		public string Compatibility = "1.1 or later";
		public string ErrorLogFile = "";
		public string FullTextSearchStopListFile = "";
		public CHMFont TOCFont = new CHMFont();
		public string TOCForegroundColor = "";
		public string TOCBackgroundColor = "";
		public CHMFont IndexFont = new CHMFont();
		public int TOCWindowStyles = 0;
		public int TOCWindowExStyles = 0;
		public int TOCTreeViewStyles = 0x227;
		public int TOCDefaultFolderImage = 1;
		public int TOCDefaultItemImage = 0xB;
		public string HHPAppendText = "";

		private List<string> mergeFiles;

		/// <summary>
		/// ToString reads Count on this list and on AliasMaps and Windows, so none of them may be
		/// set to null.
		/// </summary>
		public List<string> MergeFiles
		{
			get {  return mergeFiles;  }
			set {  mergeFiles = value;  }
		}

		private List<CHMAliasMap> aliasMaps;

		public List<CHMAliasMap> AliasMaps
		{
			get {  return aliasMaps;  }
			set {  aliasMaps = value;  }
		}

		private List<CHMWindow> windows;

		public List<CHMWindow> Windows
		{
			get {  return windows;  }
			set {  windows = value;  }
		}

		/// <summary>
		/// A negative value leaves the Auto TOC line out of the project. Zero or more is written as
		/// the number.
		/// </summary>
		private int autoTOC;

		public int AutoTOC
		{
			get {  return autoTOC;  }
			set {  autoTOC = value;  }
		}
		private bool autoIndex;

		public bool AutoIndex
		{
			get {  return autoIndex;  }
			set {  autoIndex = value;  }
		}
		private bool binaryTOC;

		public bool BinaryTOC
		{
			get {  return binaryTOC;  }
			set {  binaryTOC = value;  }
		}
		private bool binaryIndex;

		public bool BinaryIndex
		{
			get {  return binaryIndex;  }
			set {  binaryIndex = value;  }
		}
		private bool fullTextSearch;

		public bool FullTextSearch
		{
			get {  return fullTextSearch;  }
			set {  fullTextSearch = value;  }
		}
		private bool displayCompileProgress;

		public bool DisplayCompileProgress
		{
			get {  return displayCompileProgress;  }
			set {  displayCompileProgress = value;  }
		}
		private bool displayCompileNotes;

		public bool DisplayCompileNotes
		{
			get {  return displayCompileNotes;  }
			set {  displayCompileNotes = value;  }
		}
		private bool flat;

		public bool Flat
		{
			get {  return flat;  }
			set {  flat = value;  }
		}
		private bool supportEnhancedDecompilation;

		public bool SupportEnhancedDecompilation
		{
			get {  return supportEnhancedDecompilation;  }
			set {  supportEnhancedDecompilation = value;  }
		}

		public CHMOptions()
		{
			FullTextSearch = true;
			AutoTOC = -1;
			MergeFiles = new List<string>();
			AliasMaps = new List<CHMAliasMap>();
			Windows = new List<CHMWindow>();
		}

		/// <summary>
		/// Every boolean option is written as Yes or No.
		/// </summary>
		static string yn(bool b)
		{
			return b ? "Yes" : "No";
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine("[OPTIONS]");
			sb.AppendLine("Auto Index=" + yn(AutoIndex));
			if (AutoTOC >= 0)
				sb.AppendLine("Auto TOC=" + AutoTOC);
			sb.AppendLine("Binary Index=" + yn(BinaryIndex));
			sb.AppendLine("Binary TOC=" + yn(BinaryTOC));
			sb.AppendLine("Compatibility=" + Compatibility);
			if (!string.IsNullOrEmpty(CompiledFile))
				sb.AppendLine("Compiled file=" + CompiledFile);
			if (!string.IsNullOrEmpty(ContentsFile))
				sb.AppendLine("Contents file=" + Path.GetFileName(ContentsFile));
			// Default Font is written only when a family name is set. Default Window and Title
			// below are written even when they are empty.
			if (!string.IsNullOrEmpty(DefaultFont.FamilyName))
				sb.AppendLine("Default Font=" + DefaultFont.ToString());
			sb.AppendLine("Default Window=" + DefaultWindow);
			if (!string.IsNullOrEmpty(DefaultTopic))
				sb.AppendLine("Default topic=" + DefaultTopic);
			sb.AppendLine("Display compile notes=" + yn(DisplayCompileNotes));
			sb.AppendLine("Display compile progress=" + yn(DisplayCompileProgress));
			sb.AppendLine("Enhanced decompilation=" + yn(SupportEnhancedDecompilation));
			if (!string.IsNullOrEmpty(ErrorLogFile))
				sb.AppendLine("Error log file=" + ErrorLogFile);
			sb.AppendLine("Flat=" + yn(Flat));
			if (!string.IsNullOrEmpty(FullTextSearchStopListFile))
				sb.AppendLine("Full text search stop list file=" + FullTextSearchStopListFile);
			sb.AppendLine("Full-text search=" + yn(FullTextSearch));
			if (!string.IsNullOrEmpty(IndexFile))
				sb.AppendLine("Index file=" + System.IO.Path.GetFileName(IndexFile));
			sb.AppendLine("Language=" + Language);
			sb.AppendLine("Title=" + Title);

			sb.AppendLine();

			// No blank line goes before [WINDOWS] because [OPTIONS] already ends with one. The
			// later sections each add their own.
			if (Windows.Count > 0)
			{
				sb.AppendLine("[WINDOWS]");
				foreach (CHMWindow w in Windows)
					sb.AppendLine(w.ToString());
			}

			if (MergeFiles.Count > 0)
			{
				sb.AppendLine();
				sb.AppendLine("[MERGE FILES]");
				foreach (string s in MergeFiles)
					sb.AppendLine(s);
			}

			CHMAliasMap m;

			// Each alias map gives two lines. For alias "IDH_A", URL "a.htm" and ID 10, [ALIAS]
			// gets "IDH_A=a.htm" and [MAP] gets "#define IDH_A 10", followed by " ;comment" when a
			// comment is set.
			if (AliasMaps.Count > 0)
			{
				sb.AppendLine();
				sb.AppendLine("[ALIAS]");
				foreach (CHMAliasMap m2 in AliasMaps)
				{
					m = m2;
					sb.Append(m.Alias).Append("=").AppendLine(m.URL);
				}

				sb.AppendLine();
				sb.AppendLine("[MAP]");
				foreach (CHMAliasMap m2 in AliasMaps)
				{
					m = m2;
					sb.Append("#define ").Append(m.Alias).Append(" ").Append(m.ID);
					if (!string.IsNullOrEmpty(m.Comment))
						sb.Append(" ;").Append(m.Comment);
					sb.AppendLine();
				}
			}

			// Appended raw after all sections, so it can carry extra project sections that this
			// class does not model.
			if (!string.IsNullOrEmpty(HHPAppendText))
				sb.AppendLine(HHPAppendText);

			return sb.ToString();
		}
	}
}
