/*
 * Holds the help-build options that round-trip through XML, plus one shared instance read from
 * DefaultSettings.ini in the inherited DefaultFolder. The static constructor calls Load once,
 * before the class is first used. Load reads the file if it exists, or falls back to constructor
 * defaults, and then refills a fixed set of values that came back blank. Title is a read-only
 * value derived from the CHM window options and is kept out of XML. AdvancedOptions groups the
 * precompile-process and token-output values as plain fields with inline defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Quarelix.Core.IO;
using Quarelix.Core.UI;
using System.IO;
using System.Windows.Forms;
using Quarelix.Core.Collections;
using Quarelix.NüHelp.CHM;

namespace Quarelix.NüHelp
{
	public class Settings : SettingsBase
    {		
		/// <summary>
		/// Set only by the static constructor, so it already holds a loaded instance by the time
		/// any code reads it.
		/// </summary>
		public static Settings Default = null;

		static Settings()
		{
			String filename = Path.Combine(DefaultFolder, "DefaultSettings.ini");
			Default = Load(filename);
		}
		
		/// <summary>
		/// Always returns an instance whose FilePath is filename, whether the file was read, was
		/// missing, or failed to parse. A parse failure is swallowed rather than thrown.
		/// </summary>
		public static Settings Load(string filename)
		{
			Settings s = null;
			if (File.Exists(filename))
			{
				try
				{
					s = FromXML<Settings>(filename);
				}
				catch
				{
					// Any exception from FromXML discards the partial result and falls back to
					// constructor defaults. The FilePath set here is set again below for every
					// path.
					s = new Settings();
					s.FilePath = filename;
				} 
			}
			else
			{
				s = new Settings();
			}
			s.FilePath = filename;

			// Blank output folders become a "temp" folder beside the inherited DefaultFilePath,
			// not beside filename.
			if (String.IsNullOrEmpty(s.OutputFolder))
				s.OutputFolder = Path.Combine(Path.GetDirectoryName(DefaultFilePath), "temp");

			if (String.IsNullOrEmpty(s.HtmlBodyOpenTag))
				s.HtmlBodyOpenTag = "<body style=' margin: 5px 5px 5px 5px; padding: 5px 5px 5px 5px;font-family: Verdana, Arial, Helvetica, sans-serif;' >";

			// The check looks only at the family name, so a stored font with a blank family loses
			// any other stored values. It is replaced whole, with Calibri size 12 for the TOC and
			// size 10 for the index.
			if (String.IsNullOrEmpty(s.CHMOptions.TOCFont.FamilyName))
				s.CHMOptions.TOCFont = new CHMFont() { FamilyName = "Calibri", Size = 12 };
			if (String.IsNullOrEmpty(s.CHMOptions.IndexFont.FamilyName))
				s.CHMOptions.IndexFont = new CHMFont() { FamilyName = "Calibri", Size = 10 };

            // The constructor already sets ";", so this catches a file that stored an empty
            // delimiter.
            if (String.IsNullOrEmpty(s.KeywordsDelim))
                s.KeywordsDelim = ";";

			return s;
		}

		/// <summary>
		/// a docx/rtf html file might have a zip lock on it, and unable to write to it.  
		/// Need to retry reading/writing until it becomes available.
		/// </summary>
		public int HtmlFileLockedTimeoutMillis = 10000;

		public int HtmlFilesReadEncoding = -1;

		public int HtmlFilesWriteEncoding = -1;

		/// <summary>
		/// These are code page numbers for the HHC, HHK and HHP files, each defaulting to
		/// Windows-1252.
		/// </summary>
		public int HHCEncoding = 1252;

		public int HHKEncoding = 1252;
		
		public int HHPEncoding = 1252;
		
		/// <summary>
		/// Sets the values a new instance starts with. Load later overwrites them with whatever the
		/// file holds.
		/// </summary>
		public Settings()
		{
			CSharpFilename = "";
            CSharpNamespace = "";
            CreateCSharpFile = true;

            // The [next] and [prev] tokens sit inside the link targets of the default footer and
            // header.
            HtmlFooter = "<p><a href=\"[next]\">Next</a>\r\n<hr />";
            HtmlHeader = "<hr /><a href=\"[prev]\">Previous</a>";
			
			OpenAfterCompile = true;
			OverwriteExistingCHM = true;
			DeleteTempFiles = true;
            UseMiddleHeaderFooterAlways = true;
			CreateCSharpFile = true;
			OverrideHTags = true;
			ReplaceFontSizes = true;
			// Stored as tag names such as "h1" and "h3", not as numeric levels.
			HTagSize = "h1";
			MaxNestedHeader = "h3";
			CHMOptions = new CHMOptions();
			ExtraFiles = new List<string>();
			ShowBlankHeadersWarning = true;
			BlankHeaders = BlankHeader.ShowInTOC;
			KeywordsDelim = ";";

            AdvancedOptions = new AdvancedOptions();
		}
		
		public CHMOptions CHMOptions { get; set; }

        /// <summary>
        /// Starts as an empty list from the constructor, but the setter accepts any value,
        /// including null.
        /// </summary>
        private List<String> _extraFiles;
        public List<string> ExtraFiles
		{
			get { return _extraFiles; }
            set { _extraFiles = value; }
		}

        #region properties
        
        private String _htmlFooter;
        public string HtmlFooter
        {
            get { return _htmlFooter; }
            set { _htmlFooter = value; }
        }
        
        private String _htmlHeader;
        public string HtmlHeader
        {
            get { return _htmlHeader; }
            set { _htmlHeader = value; }
        }

        private String _htmlHeaderFirstPage;
        public string HtmlHeaderFirstPage
        {
            get { return _htmlHeaderFirstPage; }
            set { _htmlHeaderFirstPage = value; }
        }


        private String _htmlHeaderLastPage;
        public string HtmlHeaderLastPage
        {
            get { return _htmlHeaderLastPage; }
            set { _htmlHeaderLastPage = value; }
        }

        private String _htmlFooterFirstPage;
        public string HtmlFooterFirstPage
        {
            get { return _htmlFooterFirstPage; }
            set { _htmlFooterFirstPage = value; }
        }


        private String _htmlFooterLastPage;
        public string HtmlFooterLastPage
        {
            get { return _htmlFooterLastPage; }
            set { _htmlFooterLastPage = value; }
        }
        
        private String _htmlBodyOpenTag;
        public string HtmlBodyOpenTag
        {
            get { return _htmlBodyOpenTag; }
            set { _htmlBodyOpenTag = value; }
        }

        private Boolean _useMiddleHeaderFooterAlways;
        public Boolean UseMiddleHeaderFooterAlways
        {
            get { return _useMiddleHeaderFooterAlways; }
            set { _useMiddleHeaderFooterAlways = value; }
        }

        private Boolean _wordVisible;
        public Boolean WordVisible
		{
			get { return _wordVisible; }
            set { _wordVisible = value; }
		}

        private Boolean _createCSharpFile;
        public Boolean CreateCSharpFile
		{
			get { return _createCSharpFile; }
            set { _createCSharpFile = value; }
		}

        private String _cshFilename;
        public String CSharpFilename
		{
            get { return _cshFilename; }
            set { _cshFilename = value; }
		}

        private String _cshNamespace;
        public String CSharpNamespace
		{
            get { return _cshNamespace; }
            set { _cshNamespace = value; }
		}

        private String _outputFolder;
        public String OutputFolder
		{
            get { return _outputFolder; }
            set { _outputFolder = value; }
		}

        private Boolean _deleteTempFiles;
        public Boolean DeleteTempFiles
		{
            get { return _deleteTempFiles; }
            set { _deleteTempFiles = value; }
		}

		private Boolean _openAfterCompile;
		public Boolean OpenAfterCompile
		{
			get { return _openAfterCompile; }
			set { _openAfterCompile = value; }
		}

		private Boolean _overwriteExistingCHM;
		public Boolean OverwriteExistingCHM
		{
			get { return _overwriteExistingCHM; }
			set { _overwriteExistingCHM = value; }
		}

		private Boolean _overrideHTags;
		public Boolean OverrideHTags
		{
			get { return _overrideHTags; }
			set { _overrideHTags = value; }
		}

		private Boolean _replaceFontSizes;
		public Boolean ReplaceFontSizes
		{
			get { return _replaceFontSizes; }
			set { _replaceFontSizes = value; }
		}

		private String _hTagSize;
		public String HTagSize
		{
			get { return _hTagSize; }
			set { _hTagSize = value; }
		}

		private String _maxNestedHeader;
		public String MaxNestedHeader
		{
			get { return _maxNestedHeader; }
			set { _maxNestedHeader = value; }
		}

		private Boolean _showBlankHeadersWarning;
		public Boolean ShowBlankHeadersWarning
		{
			get { return _showBlankHeadersWarning; }
			set { _showBlankHeadersWarning = value; }
		}

		private BlankHeader _blankHeaders;
		public BlankHeader BlankHeaders
		{
			get { return _blankHeaders; }
			set { _blankHeaders = value; }
		}

		private String _keywordsDelim;
		public String KeywordsDelim
		{
            get { return _keywordsDelim; }
            set { _keywordsDelim = value; }
		}

        private AdvancedOptions _advancedOptions;
		public AdvancedOptions AdvancedOptions
		{
            get { return _advancedOptions; }
            set { _advancedOptions = value; }
		}

        #endregion
        #region non-serialized
        
        /// <summary>
        /// Derived and read-only, so it is not written to XML.
        /// </summary>
        [XmlIgnore]
		public String Title
		{
			// Scans CHMOptions.Windows for windows named like DefaultWindow and returns the first
			// non-empty TitleBarText. For example, if DefaultWindow is "main" and that window has
			// an empty title bar text, the loop finds nothing and CHMOptions.Title is returned.
			get
			{
				foreach (CHMWindow w in CHMOptions.Windows)
				{
					if (w.Name == CHMOptions.DefaultWindow)
					{
						if (!String.IsNullOrEmpty(w.TitleBarText))
							return w.TitleBarText;
					}
				}
				return CHMOptions.Title;
			}
		}

        #endregion
    }

	/// <summary>
	/// Holds public fields rather than properties, each initialised inline. A new instance
	/// therefore has every value below without any constructor.
	/// </summary>
	public class AdvancedOptions
	{
        public string PrecompileProcess = "";
        public string PrecompileProcessArguments = "";
        public string OutputTokensFilename = "";
        public string OutputTokens = "";
        /// <summary>
        /// Defaults to the UTF-8 code page, 65001.
        /// </summary>
        public int OutputEncodingCodePage = Encoding.UTF8.CodePage;
        /// <summary>
        /// Stored as escaped text: a "&lt;tab&gt;" word instead of a tab character, and a literal
        /// backslash-r-backslash-n instead of a real CR LF.
        /// </summary>
        public string OutputDelimChar = "<tab>";
        public string OutputNewline = "\\r\\n";
        public bool OutputHeaderRow = false;
        public QuoteMode QuoteMode = QuoteMode.Normal;
        public bool IncludeEmptyRows = false;
        public string OutputQuoteChar = "\"";
        /// <summary>
        /// The split and literal characters default to a pipe and a double quote.
        /// </summary>
        public string TokenSplitChar = "|";
        public string TokenLiteralChar = "\"";
	}
}
