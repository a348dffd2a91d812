/*
 * Turns HTML exported from a word processor into a tree of help topics, one HTML page per heading,
 * and keeps that tree for later passes. AppendHtmlFile reads a file, fixes its charset and quotes,
 * strips WordSection divs, and splits the body at the h1..hN headings. Each heading becomes a
 * CHMNode that hangs under the nearest earlier node with a lower level and gets its own uniquely
 * named page, with header and footer spans, scripts, doubled zoomable images and extracted index
 * entries. Nodes and the private constants list are shared state across calls:
 * UpdateHeadersAndFooters runs after all files are appended, rereads every page, resolves links
 * against the whole tree and rewrites the blocks between the HEADER_ and FOOTER_ markers.
 * GetCSharpConstantDefinitionsCode, TokensToString and ToProjectOutputFile export what the earlier
 * steps collected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Data;

using System.Linq;
using System.Management;


using System.Threading;

using System.Runtime.InteropServices;

using Quarelix.Core.IO;

namespace Quarelix.NüHelp.CHM {
	/// <summary>
	/// Holds the topic tree built from one or more appended HTML files, plus the C# constants
	/// gathered for their page names and anchors.
	/// </summary>
	public class CHMDocument {

		/// <summary>
		/// One attribute of an img tag as parsed by GetTokens. ToString writes it back as a bare
		/// name when HasValue is false, otherwise as name=value wrapped in the original quote
		/// character, which is empty for an unquoted value.
		/// </summary>
		private class Token {
			public override string ToString() {
				if (!HasValue)
					return Name;
				return Name + "=" + QuotChar + Value + QuotChar;
			}
			public String Name = "";
			public String Value = "";
			public String QuotChar = "";
			public bool HasValue = true;
		}

		/// <summary>
		/// One line of the generated C# help class. CompareTo orders by name and then url, both
		/// ignoring case, so after Sort equal names sit next to each other;
		/// GetCSharpConstantDefinitionsCode relies on that order to write each name once.
		/// </summary>
		class Constant : IComparable {
			public String name;
			public String url;
			public override string ToString() {
				return "\tpublic static readonly String " + name + " = \"" + url + "\";";
			}
			public int CompareTo(Object obj) {
				int i = string.Compare(name, ((Constant)obj).name, true);
				if (i != 0)
					return i;
				return string.Compare(url, ((Constant)obj).url, true);
			}
		}

		/// <summary>
		/// Counter for generated img ids. Being static, it is shared by every instance and keeps
		/// rising for the life of the process; Clear does not reset it, so ids differ across
		/// documents.
		/// </summary>
		private static int imgId = 0;

		const String scriptLinkFile =
			"<SCRIPT Language=\"JScript\">\r\n" +
			"function parser(fn) {\r\n" +
			"var Y,link,h,x;\r\n" +
			"if (fn.indexOf(\":\") >= 0) { // absolute path\r\n" +
			"  link = \"file:///\" + fn;\r\n" +
			"}\r\n" +
			"else {\r\n" +
			"  if (fn.length > 0 && fn.charAt(0) == '\\\\' || fn.charAt(0) == '/')\r\n" +
			"    fn = fn.substring(1);\r\n" +
			"\r\n" +
			"  h = location.href;\r\n" +
			"  //alert(h);\r\n" +
			"  x = h.indexOf('mk:@MSITStore:');\r\n" +
			"  if (x >= 0) {\r\n" +
			"    //mk:@MSITStore:C:\\CHMPath\\Help.chm::/About.html\r\n" +
			"    Y = h.lastIndexOf(\"\\\\\");\r\n" +
			"    link = \"file:///\" + h.substring(x+14, Y+1) + fn.replace(\"/\", \"\\\\\");\r\n" +
			"  }\r\n" +
			"  else {\r\n" +
			"    Y = h.lastIndexOf(\"/\") + 1;\r\n" +
			"    if (Y < 0) Y = h.lastIndexOf(\"\\\\\") + 1;\r\n" +
			"    link = h.substring(0, Y) + fn;\r\n" +
			"  }\r\n" +
			"}\r\n" +
			"//alert(link);\r\n" +
			"location.href = link;\r\n" +
			"}\r\n" +
			"</SCRIPT>";

		/// <summary>
		/// zoomImage shows the element with the first id and hides the one with the second.
		/// ReplaceImgTokens writes every image twice, so each click swaps the two copies. This
		/// script goes into every page.
		/// </summary>
		const String scriptZoomImage =
			"\r\n<SCRIPT type=\"text/javascript\">\r\n" +
			"function zoomImage(idOpen, idClose) {\r\n" +
			"    document.getElementById(idOpen).style.display = \"\";\r\n" +
			"    document.getElementById(idClose).style.display = \"none\";\r\n" +
			"}\r\n" +
			"</SCRIPT>\r\n";

		/// <summary>
		/// UpdateHeadersAndFooters finds these exact strings with IndexOf to replace the text
		/// between them. The writer in AppendHtmlFile and that rewriter must use identical markers.
		/// </summary>
		public const string HEADER_OPEN = "<span class=\"header\"><!-- header -->";
		public const string HEADER_CLOSE = "</span><!-- header -->";

		public const string FOOTER_OPEN = "<span class=\"footer\"><!-- footer -->";
		public const string FOOTER_CLOSE = "</span><!-- footer -->";

		List<Constant> constants = new List<Constant>();

		string title;
		public string Title {
			get { return title; }
			set { title = value; }
		}

		/// <summary>
		/// Top-level topics only. Deeper topics are reached through each node's ChildNodes, and
		/// GetAllNodes flattens them.
		/// </summary>
		List<CHMNode> nodes;
		public List<CHMNode> Nodes {
			get { return nodes; }
			set { nodes = value; }
		}

		public CHMDocument() {
			Nodes = new List<CHMNode>();
			Title = "";
		}

		/// <summary>
		/// Empties the tree and the constants, but deletes no files and leaves Title and imgId as
		/// they are.
		/// </summary>
		public void Clear() {
			Nodes.Clear();
			constants.Clear();
		}

		/// <summary>
		/// Deletes every page recorded in a node's Local that still exists. Image copies are not in
		/// this list; ReplaceImgTokens reports them through its tempFiles argument instead.
		/// </summary>
		public void DeleteAllFiles() {
			List<String> list = GetAllFiles();
			foreach (String x in list)
				if (File.Exists(x))
					File.Delete(x);
		}

		/// <summary>
		/// Walks each root in order, so the list follows table-of-contents order.
		/// </summary>
		public List<string> GetAllFiles() {
			List<String> all = new List<String>();
			foreach (CHMNode n in Nodes)
				GetAllFiles(all, n);
			return all;
		}

		/// <summary>
		/// Pre-order walk: a node's page is listed before its children's, and nodes with an empty
		/// Local are skipped.
		/// </summary>
		static void GetAllFiles(List<String> list, CHMNode n) {
			if (!string.IsNullOrEmpty(n.Local))
				list.Add(n.Local);
			foreach (CHMNode x in n.ChildNodes)
				GetAllFiles(list, x);
		}

		/// <summary>
		/// Reads the whole file through a StreamReader that honours a byte order mark, then takes
		/// the first "charset=" anywhere in the text, ignoring case. It returns Encoding.Default
		/// and -1 for both indices when there is none. StartIndex and EndIndex bound the charset
		/// value in that text so ReplaceCharset can swap it later.
		/// </summary>
		public static Encoding DetectEncoding(FileInfo htmlFile, out int StartIndex, out int EndIndex) {

			StartIndex = -1;
			EndIndex = -1;

			Encoding charset = Encoding.Default;
			string content = "";
			using (FileStream fs = new FileStream(htmlFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				using (StreamReader sr = new StreamReader(fs, true)) {
					content = sr.ReadToEnd();
				}
			}

			// Example: for ...charset=windows-1252"> the value is windows-1252, StartIndex points
			// at the w and EndIndex at the closing quote.
			int x = content.IndexOf("charset=", StringComparison.InvariantCultureIgnoreCase);
			if (x >= 0) {
				StringBuilder sb = new StringBuilder();
				// Leading characters that cannot be part of a name, such as spaces, are skipped.
				// The value ends at the first such character after it. If the value runs to the
				// end of the text, EndIndex stays -1.
				for (int i = x + 8; i < content.Length; i++) {
					char c = content[i];
					if (char.IsDigit(c) || char.IsLetter(c) || c == '-' || c == '_') {
						if (StartIndex == -1)
							StartIndex = i;
						sb.Append(c);
					}
					else if (sb.Length > 0) {
						EndIndex = i;
						break;
					}
				}
				string s = sb.ToString();
				// An unknown name makes Encoding.GetEncoding throw, which stops AppendHtmlFile.
				charset = Encoding.GetEncoding(s);
			}

			return charset;
		}

		/// <summary>
		/// Replaces the charset value with the WebName of the encoding the page will be written in,
		/// so the page's meta tag matches its bytes. Example: windows-1252 becomes utf-8 when
		/// writing UTF-8. Without both indices the text is returned unchanged.
		/// </summary>
		public static string ReplaceCharset(string html, Encoding charset, int StartIndex, int EndIndex) {
			if (charset == null || StartIndex < 0 || EndIndex < 0)
				return html;
	
			// Everything up to StartIndex is kept, and so is everything from EndIndex on,
			// including the character that ended the old value.
			string content = html.Substring(0, StartIndex) + charset.WebName + html.Substring(EndIndex);
			return content;
		}

		/// <summary>
		/// Two passes over the text. First, typographic single and double quotes become ASCII ' and
		/// ". The later parsers (GetTokens, GetCHMTokens, ToIndexEntry, ExtractAnchorNames) only
		/// recognise ASCII quotes. Second, escaped span markup is turned back into real tags.
		/// </summary>
		public static string CleanHTML(string html) {

			StringBuilder cleanEm = new StringBuilder(html);
			// Characters are replaced in place, one for one, so the text keeps its length.
			for (int i = 0; i < cleanEm.Length; i++) {
				char x = cleanEm[i];
				switch (x) {
					case '\u2018':
					case '\u2019':
					case '\u201A':
					case '\u201B':
					case '\uFF07':
						cleanEm[i] = '\'';
						break;
					case '\u201C':
					case '\u201D':
					case '\u201E':
					case '\u301D':
					case '\u301E':
					case '\u301F':
					case '\uFF02':
						cleanEm[i] = '"';
						break;
				}
			}

			// Any exception while cutting the spans, such as from a span with no matching close,
			// is rethrown as ArgumentException without the original details.
			StringBuilder sb = new StringBuilder();
			try {
				String s = cleanEm.ToString();
				int startIndex = 0;
				int i;
				// Rewrites escaped spans into real tags. Example: &lt;span
				// class=&quot;x&quot;&gt;Hi&lt;/span&gt; becomes <span class="x">Hi</span>. The
				// numbers 8, 4 and 13 are the lengths of "&lt;span", "&gt;" and "&lt;/span&gt;".
				while ((i = s.IndexOf("&lt;span", startIndex)) >= 0) {
					sb.Append(s.Substring(startIndex, i - startIndex));
					sb.Append("<span");
					int j = s.IndexOf("&lt;/span&gt;", i);
					int k = s.LastIndexOf("&gt;", j);
					String x = s.Substring(i + 8, k - (i + 8));
					x = Quarelix.Core.Utils.StringEx.Replace(x, "&quot;", "\"", StringComparison.InvariantCultureIgnoreCase);
					sb.Append(x);
					sb.Append(">");
					sb.Append(s.Substring(k + 4, j - (k + 4)));
					sb.Append("</span>");
					startIndex = j + 13;
				}
				sb.Append(s.Substring(startIndex));
			}
			catch {
				throw new ArgumentException("Span tags are not formatted correctly.");
			}

			return sb.ToString();
		}

		static void TestRemoveDivClassWordSectionTags() {
		}

		/// <summary>
		/// For each "&lt;div class=WordSection" (unquoted attribute, any case), keeps only the text
		/// inside that div and drops everything outside the sections. Returns s unchanged when
		/// nothing was kept. Only one warning is added however many sections stay unclosed.
		/// </summary>
		public static string RemoveDivClassWordSectionTags(string s, List<string> warningMessages) {
			StringBuilder sb = new StringBuilder();
			StringComparison sc = StringComparison.InvariantCultureIgnoreCase;
			// find div class="WordSection1">

			int lastindex = 0;
			int index = 0;
			bool writeWarning = false;
			while ((index = s.IndexOf("<div class=WordSection", lastindex, sc)) >= 0) {

				// index_ is the first character after the section tag's '>'.
				int index_ = s.IndexOf('>', index) + 1;

				int divopen = 1;
				// The search starts one character past the section's own "<div", which divopen = 1
				// already counts.
				int pos = index + 1;

				// A "<div" that comes before the next "</div>" deepens the nesting; otherwise that
				// "</div>" closes one level. When no "</div>" is left, the loop stops with divopen
				// above zero.
				while (divopen != 0) {
					int open = s.IndexOf("<div", pos, sc);
					int close = s.IndexOf("</div>", pos, sc);

					if (close >= 0) {
						if (open >= 0 && open < close) {
							divopen++;
							pos = open + 1;
						}
						else {
							divopen--;
							pos = close + 1;
						}
					}
					else {
						break; // mismatch <div>s
					}
				}

				if (divopen == 0) {
					// pos is one past the '<' of the matching "</div>", so length - 1 ends the
					// body just before it. Example: "<div class=WordSection1>ab</div>" gives
					// index_ 24, pos 27, length 3, body "ab".
					int close = pos;
					int length = close - index_;
					String body = s.Substring(index_, length - 1);
					sb.Append(body);
				}
				else {
					if (!writeWarning) {
						writeWarning = true;
						if (warningMessages != null)
							warningMessages.Add("Cannot find closing div tag for <div class=WordSection");
					}
				}

				// The next search resumes one character after this section's opening tag, not
				// after its close.
				lastindex = index + 1;
			}

			// No kept section (none found, or none closed) means the input is passed on untouched.
			if (sb.Length == 0)
				return s; // do nothing
			return sb.ToString();
		}

		/// <summary>
		/// Case-sensitive check for Word's paragraph style selector. It only decides whether a
		/// warning is added.
		/// </summary>
		private static bool IsMSWordHtml(string html) {
			return html.IndexOf("p.MsoNormal") >= 0;
		}

		/// <summary>
		/// Splits one HTML file into topic pages and inserts their nodes relative to parent by
		/// insertPosition. The result lists the new top-level nodes as RootNodes and every new node
		/// in document order as AllNodes. Nodes are inserted before any page is written, so
		/// CreateNodeHashtable sees them and links between topics of this same file resolve in the
		/// write loop.
		/// </summary>
		public CHMAppendResult AppendHtmlFile(FileInfo htmlFile, Settings s, CHMNode parent, Encoding readEncoding, List<String> tempFiles, List<String> warningMessages, FileInfo sourceFile, InsertPosition insertPosition) {

			// Waits once for the configured time if the file is locked; the lock is not checked
			// again.
			if (FileUtil.IsFileLocked(htmlFile)) // fixes bug when MS Word has not finished writing file
				Thread.Sleep(s.HtmlFileLockedTimeoutMillis);

			// Only the first appended file sets Title; a "_raw" part of the file name is removed.
			if (string.IsNullOrEmpty(Title))
				Title = Path.GetFileNameWithoutExtension(htmlFile.Name).Replace("_raw", ""); // allows bypass of using hyperlinks for indexing.

			String outputFolder = s.OutputFolder;
			Encoding writeEncoding = null;
			// A negative code page setting means unset. Read encoding comes from the argument,
			// then the setting, then the detected charset. Write encoding comes from the setting,
			// then the read encoding.
			if (s.HtmlFilesWriteEncoding >= 0)
				writeEncoding = Encoding.GetEncoding(s.HtmlFilesWriteEncoding);

			if (readEncoding == null && s.HtmlFilesReadEncoding >= 0)
				readEncoding = Encoding.GetEncoding(s.HtmlFilesReadEncoding);

			// Without an output folder, pages and image folders are written next to the source
			// file.
			if (string.IsNullOrEmpty(outputFolder))
				outputFolder = htmlFile.Directory.FullName; // writes temp files into the same folder as the source
			if (!Directory.Exists(outputFolder))
				Directory.CreateDirectory(outputFolder);

			int StartIndex = -1;
			int EndIndex = -1;
			// Runs even when readEncoding was given, because ReplaceCharset needs the indices it
			// returns.
			Encoding charset = DetectEncoding(htmlFile, out StartIndex, out EndIndex);
			if (readEncoding == null)
				readEncoding = charset;
			if (writeEncoding == null)
				writeEncoding = readEncoding; // for now, write in the same encoding as read

			String html = File.ReadAllText(htmlFile.FullName, readEncoding);
			// Only adds a warning; processing goes on either way.
			if (warningMessages != null && !IsMSWordHtml(html))
				warningMessages.Add("The html file does not appear to be created by MS-Word and might not work correctly. Due to the complexity of parsing HTML, NuHelp currently only officially supports MS-Word html.");
			html = ReplaceCharset(html, writeEncoding, StartIndex, EndIndex);
			html = CleanHTML(html);

			StringComparison sc = StringComparison.OrdinalIgnoreCase;
			// When "<head>" is missing, head_start + 1 is 0, so "</head>" is searched from the
			// start of the text.
			int head_start = html.IndexOf("<head>", sc);
			int head_stop = html.IndexOf("</head>", head_start + 1, sc);
			// 7 is the length of "</head>", so html_head keeps the closing tag. Without a full
			// head it is empty.
			String html_head = (head_start >= 0 && head_stop >= 0) ? html.Substring(head_start, head_stop - head_start + 7) : "";
			if (s.ReplaceFontSizes)
				html_head = ReplaceFontSizes(html_head);

			// first_body_end is the '>' of the body tag, so the tag's attributes are skipped. The
			// body is the trimmed text between it and "</body>", and it is empty if either tag is
			// missing.
			int body_start = html.IndexOf("<body", head_stop + 1, sc);
			int first_body_end = html.IndexOf(">", body_start + 1);
			int body_stop = html.IndexOf("</body>", first_body_end + 1, sc);
			String html_body = (body_start >= 0 && body_stop >= 0) ? html.Substring(first_body_end + 1, body_stop - (first_body_end + 1)).Trim() : "";

			// Drops the Word section wrappers so the heading scan sees only their contents.
			html_body = RemoveDivClassWordSectionTags(html_body, warningMessages);

			// Catches an InvariantName used twice within this one file. The ArgumentException
			// aborts the whole append.
			Hashtable invariantNames = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

			// for every given topic, we need to create a separate HTML file, and inject javascript closing
			// memberBody tag and adding a new one.
			int i = 0;
			// frontMatterFiles, htmlFilesArray and bodyArray are parallel: entry n of each belongs
			// to the nth heading found.
			List<String> frontMatterFiles = new List<string>();
			List<String> htmlFilesArray = new List<string>();
			List<String> bodyArray = new List<String>();
			// Keyed by path without case, as the file system and the CHM see it.
			Hashtable hashNodes = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

			// The result holds these same list objects, so later Level changes and insertions show
			// through it.
			List<CHMNode> homeCHMNodes = new List<CHMNode>();
			List<CHMNode> allNodes = new List<CHMNode>();
			CHMAppendResult appendResult = new CHMAppendResult();
			appendResult.RootNodes = homeCHMNodes;
			appendResult.AllNodes = allNodes;

			// Characters replaced by '-' in page names: path and reserved characters, space,
			// ellipsis, no-break space, tab, CR, LF, en dash and '#'. Example: "Intro: A/B"
			// becomes "Intro--A-B" before the later helper calls.
			char[] DELIMS = new char[]{'/', '\\', ':', '*', '?', '"', '<', '>', '|', ' ', '…', '\u00A0', '\u0009', '\u000D' ,'\u000A', '–', '#'}; // typographic didn't work well with punycode

			List<String> arrHeadings = new List<string>();
			List<String> arrHeadingsClose = new List<string>();
			// Builds tags from h1 up to MaxNestedHeader inclusive. Example: "h3" gives <h1, <h2,
			// <h3 and their closing tags. A value that names no h1..h9 leaves all nine.
			for (int x = 1; x <= 9; x++) {
				String hx = "h" + x;
				arrHeadings.Add("<" + hx);
				arrHeadingsClose.Add("</" + hx + ">");
				if (string.Compare(hx, s.MaxNestedHeader, true) == 0)
					break;
			}
			String[] harr = arrHeadings.ToArray();
			String[] hCarr = arrHeadingsClose.ToArray();

			String prevName = "";

			bool firstTime = true;

			String htag;
			// Each pass handles one heading, from its open tag to the start of the next heading,
			// and i jumps to that next heading at the end.
			while ((i = HTag(html_body, i, sc, harr, out htag)) >= 0) {
				// index is the start of the matching close tag after the heading's '>'. By default
				// the heading span is from the open tag to the end of the close tag, and
				// originalLength is where the topic body starts.
				int headingEnd = html_body.IndexOf(">", i + 1);
				String htagC = HCTag(htag, harr, hCarr);
				int index = html_body.IndexOf(htagC, headingEnd + 1, sc);

				// Example: "<h2" gives level 2.
				int level = Level(htag);
				int overrideStart = i;
				int overrideLength = index + htagC.Length - i;
				int originalLength = index + htagC.Length;
				bool divOpenNotFound = false;

				// The 6 below is the length of "</div>". Example: in "<div><h1>A</h1> </div>text"
				// the whole div becomes the heading span and the body starts at "text".
				int divTagEndIndex = html_body.IndexOf("</div>", i, sc);
				if (divTagEndIndex >= 0) { // if a div tag is closed just after this header tag, we select the div tag as the start scope of this note 
					bool onlyWhitespace = true;
					for (int j = index + htagC.Length; j < divTagEndIndex; j++) {
						char c = html_body[j];
						if (!char.IsWhiteSpace(c)) {
							onlyWhitespace = false;
							break;
						}
					}
					if (onlyWhitespace) {
						int divTagBeginIndex = html_body.IndexOf("<div", i, sc);
						if (divTagBeginIndex < 0 || divTagBeginIndex > divTagEndIndex) { // if another div open tag is not before this header and there is no other div close tag in between, then only select this div tag as the scoper of this header.
							// Searches back from the close for the div that wraps the heading.
							// Without one, the heading span stays as is and a warning is added.
							int divTagIndex = html_body.LastIndexOf("<div", divTagEndIndex, sc);
							if (divTagIndex >= 0) {
								overrideStart = divTagIndex;
								overrideLength = divTagEndIndex - divTagIndex + 6;
								originalLength = overrideStart + overrideLength;
							}
							else {
								divOpenNotFound = true;
							}
						}
					}
				}

				// modBody is the front matter written at the top of the page: the heading, or its
				// wrapping div.
				String modBody = html_body.Substring(overrideStart, overrideLength);
				String name = InnerName(modBody);
				if (divOpenNotFound && warningMessages != null)
					warningMessages.Add("Open div tag not found for section: " + name);

				// Only the front matter's heading tags are renamed, so the page can show a fixed
				// heading size while Level still comes from the original tag.
				if (s.OverrideHTags) {
					String htagOn = "<" + s.HTagSize;
					String htagOff = "</" + s.HTagSize + ">";
					modBody = modBody.Replace(htag, htagOn).Replace(htagC, htagOff);
				}

				// Read before GetCHMTokens edits modBody. These anchors are marked InHeader, which
				// makes UpdateHyperlinks link to the page top.
				List<String> modBodyAnchorNames = ExtractAnchorNames(modBody);

				bool clean = false;
				// Cuts the last [chm ...] tag out of the front matter and returns its name/value
				// pairs. clean is false when its closing bracket was never found.
				Hashtable ht = GetCHMTokens(ref modBody, out clean);
				if (!clean && warningMessages != null)
					warningMessages.Add("Missing quotation mark or square bracket on [CHM tag: " + name);

				String invariantName = (String)ht["InvariantName"];
				if (!string.IsNullOrEmpty(invariantName)) {
					// En dashes become hyphens, as InnerName does for heading text.
					invariantName = invariantName.Replace('–', '-');
					if (invariantNames.ContainsKey(invariantName))
						throw new ArgumentException("InvariantName: " + invariantName + " is used more than once.");
					invariantNames[invariantName] = invariantName;
				}

				// A blank heading still becomes a node and a page. prevName keeps the last
				// non-blank name, for the warning.
				if (name.Length == 0) {
					if (s.ShowBlankHeadersWarning && warningMessages != null)
						warningMessages.Add("Blank header detected just after topic: " + prevName);
				}
				else
					prevName = name;

				CHMNode cn = new CHMNode();
				cn.Level = level;
				cn.Name = name;
				cn.Settings = s;
				cn.WriteEncoding = writeEncoding;
				cn.SourceFile = htmlFile.FullName;
				allNodes.Add(cn);

				cn.ImageNumber = (String)ht["ImageNumber"];
				cn.OriginalFile2 = sourceFile;
				// Only the first node of each appended file gets OriginalFile, which
				// ToProjectOutputFile uses to write one project entry per source document.
				// OriginalFile2 is set on every node.
				if (firstTime) {
					firstTime = false;
					cn.OriginalFile = sourceFile;
				}

				// The search runs backward through this file's nodes; cn is last and has an equal
				// level, so it is skipped. Example: levels 1,2,2,3,1 put the 3 under the second 2;
				// the last 1 finds no lower level and becomes a root of this file.
				bool added = false;
				for (int j = allNodes.Count - 1; j >= 0; j--) {
					CHMNode c = allNodes[j];
					if (cn.Level > c.Level) {
						c.ChildNodes.Add(cn);
						added = true;
						break;
					}
				}

				if (!added)
					homeCHMNodes.Add(cn);

				// Start of the next heading, which is also where this topic's body ends.
				int nextHeadingStart = HTag(html_body, index + htagC.Length, sc, harr, out htag);
				// The body starts at originalLength, past the enclosing div when there is one.
				int len = nextHeadingStart - originalLength;
				// For the last heading the body runs to the end of html_body.
				if (nextHeadingStart == -1) {
					len = html_body.Length - originalLength;
					nextHeadingStart = html_body.Length;
				}

				/*
					Note: Below we'll search the body for the first occurrance of <div> to mark the end of this section <H1>body</H1><DIV> <-----<--the end here
				               This section is designed to work with MS-WORD saving as "Web Page (Filtered)".
				*/

				int firstDivIndex = html_body.LastIndexOf("<div", Math.Min(html_body.Length, originalLength + len), sc);
				// A "<div" that starts after this heading's close tag but is not closed within the
				// slice cuts the body just before it. A div that starts before the body start
				// (negative delta) only adds a warning.
				if (firstDivIndex >= index) {
					int divEndIndex = html_body.IndexOf("</div>", firstDivIndex, sc);
					if (divEndIndex < 0 || divEndIndex > originalLength + len) {
						// there is a mismatch of div tags
						// which warrants a message
						int delta = firstDivIndex - originalLength;
						if (delta >= 0)
							len = delta;
						else if (warningMessages != null)
							warningMessages.Add("There is a mismatch of <div> tags around: " + name);
					}
				}

				// The body excludes the heading span, since that span is written separately as
				// front matter.
				String body = html_body.Substring(originalLength, len).Trim();

				// Copies referenced images beside the pages and doubles each img tag for zooming.
				body = ReplaceImgTokens(body, outputFolder, htmlFile.FullName, tempFiles, warningMessages);

				// The page name comes from InvariantName if given, otherwise from the heading
				// text.
				String fn = String.IsNullOrEmpty(invariantName) ? name : invariantName;
				foreach (char c in DELIMS)
					fn = fn.Replace(c, '-');

				// Catches whitespace characters that DELIMS does not list, such as other Unicode
				// spaces.
				List<char> whiteSpaces = new List<char>();
				foreach (char ws in fn) {
					char wsc = ws;
					if (char.IsWhiteSpace(wsc) && !whiteSpaces.Contains(wsc))
						whiteSpaces.Add(wsc);
				}
				foreach (char ws in whiteSpaces) {
					char wsc = ws;
					fn = fn.Replace(wsc, '-');
				}
				fn = Quarelix.Core.Utils.StringEx.ConvertToAscii(fn, false);
				fn = Quarelix.Core.Utils.StringEx.Clean(fn, "-", '-');

				// If punycode conversion fails, a warning is added and the name from the previous
				// steps is kept.
				try {
					fn = Quarelix.Core.Utils.StringEx.ConvertToPunyCode(fn);
				}
				catch (Exception e) {
					if (warningMessages != null)
						warningMessages.Add("Header text did not pass punycode check: " + fn + "\nYou may wish to remove any special characters from the header text or use the [CHM InvariantName=] tag.\n" + e.Message);
				}

				// The name can be empty when every character was removed.
				if (fn.Length == 0) // for the odd case where all data is typographic and removed by ConvertToAscii
					fn = "File";

				// Drops an .html or .htm ending so GetFilename does not double the extension.
				// Example: "page.html" becomes "page".
				if (fn.EndsWith(".html", StringComparison.InvariantCultureIgnoreCase) || fn.EndsWith(".htm", StringComparison.InvariantCultureIgnoreCase))
					fn = Path.GetFileNameWithoutExtension(fn);

				// Names are cut to 160 characters. The warning quotes the first 10.
				if (fn.Length > 160) {
					if (warningMessages != null)
						warningMessages.Add(Quarelix.Core.Utils.StringEx.Format2("Extremely long header, {0} characters, starting with: {1}", fn.Length, fn.Substring(0, 10)));
					fn = fn.Substring(0, 160);
				}

				bool useFileName = false;
				// Case-sensitive compare: any change made by the cleaning steps marks the
				// invariant name as replaced. Such a name also skips the duplicate warning below.
				if (!string.IsNullOrEmpty(invariantName) && string.Compare(invariantName, fn) != 0) {
					useFileName = true;
					if (warningMessages != null)
						warningMessages.Add(Quarelix.Core.Utils.StringEx.Format2("Bad invariant name '{0}' replaced with '{1}'. Invariant names should not contain spaces or reserved filename characters.", invariantName, fn));
				}

				// Tries x.html, then x-2.html, x-3.html and so on, skipping names that exist on
				// disk or that this call already took. Pages left from an earlier run count as
				// taken, so later names get a suffix unless old pages were deleted.
				int tryNum = 1;
				String filename = null;
				while (true) {
					filename = GetFilename(fn, tryNum++);
					String pathname = Path.Combine(outputFolder, filename);
					if (!File.Exists(pathname) && !hashNodes.ContainsKey(pathname))
						break;
				}

				// tryNum ends one past the number used, so tryNum > 2 means the plain invariant
				// name was not available.
				if (!string.IsNullOrEmpty(invariantName) && tryNum > 2 && !useFileName) {
					// An InvariantName was duplicated
					if (warningMessages != null) {
						bool duplicateHeaderName = false;
						// Only nodes already in the tree are checked; this file's nodes are not
						// inserted yet.
						foreach(CHMNode n in GetAllNodes()) {
							CHMNode c = n;
							if (c == cn)
								continue;
							if (string.Compare(invariantName, Path.GetFileNameWithoutExtension(c.Local), true) == 0) {
								duplicateHeaderName = true;
								break;
							}
						}
						String msg = null;
						if (duplicateHeaderName)
							msg = "Invariant name '{0}' cannot be used because another header in the project has the same name.";
						else
							msg = "Invariant name '{0}' cannot be used because a file with that name already exists. Consider deleting temp html files or using a different invariant name.";
						warningMessages.Add(Quarelix.Core.Utils.StringEx.Format2(msg, invariantName));
						
					}
				}

				// Local keeps the full path, while the Local token keeps only the file name.
				String origFileName = filename;
				filename = Path.Combine(outputFolder, filename);
				cn.Local = filename;
				hashNodes[filename] = cn;

				// Fixed keys are added after the [chm] pairs and overwrite pairs with the same
				// name. TokensToString reads columns from this table.
				ht["Level"] = cn.Level;
				ht["Title"] = name;
				ht["Local"] = origFileName;
				ht["WriteEncoding"] = writeEncoding.CodePage;
				ht["SourceFile"] = cn.SourceFile;
				cn.Tokens = ht;

				// Heading anchors give a constant for the plain page; body anchors give
				// page#anchor constants. add drops exact repeats.
				List<string> bodyAnchorNames = ExtractAnchorNames(body);
				foreach (String bt in modBodyAnchorNames) {
					String anchor = bt;
					cn.Anchors.Add(new CHMAnchor { Anchor = anchor, InHeader = true });
				}
				foreach (String bt in bodyAnchorNames) {
					String anchor = bt;
					cn.Anchors.Add(new CHMAnchor { Anchor = anchor, InHeader = false });
				}
				foreach (CHMAnchor bt in cn.Anchors) {
					add(origFileName, (bt.InHeader ? null : bt.Anchor), constants);
				}

				// Pages are written after the tree insertion below, so these three lists hold
				// everything needed until then.
				htmlFilesArray.Add(filename);
				frontMatterFiles.Add(modBody);
				bodyArray.Add(body);

				i = nextHeadingStart;
			}

			// Without a parent the new roots go at the top level: before the existing roots for
			// Above, after them otherwise.
			if (parent == null) {
				if (insertPosition == InsertPosition.Above) {
					CHMNode[] ns = Nodes.ToArray();
					Nodes.Clear();
					Nodes.AddRange(homeCHMNodes);
					Nodes.AddRange(ns);
				}
				else
					Nodes.AddRange(homeCHMNodes);
			}
			else {
				// Nested: levels shift by the parent's level so they stay below it. Example: a
				// parent at level 2 turns new levels 1,2 into 3,4. The new roots are appended to
				// the parent's children.
				if (insertPosition == InsertPosition.Nested) {
					foreach (CHMNode n in allNodes) {
						CHMNode c = n;
						c.Level += parent.Level;
					}
					parent.ChildNodes.AddRange(homeCHMNodes);
				}
				else {
					// Above or Below make the new roots siblings of parent. The container is the
					// nearest node before parent in pre-order with a lower level, or the top level
					// when there is none.
					bool start = false;
					CHMNode prevParent = null;
					List<CHMNode> allNodesList = GetAllNodes();
					for (i = allNodesList.Count - 1; i >= 0; i--) {
						CHMNode c = allNodesList[i];
						if (c == parent)
							start = true;
						else if (start) {
							if (allNodesList[i].Level < parent.Level) {
								prevParent = allNodesList[i];
								break;
							}
						}
					}
					// Levels shift by the container's level. Under the top level they stay
					// unchanged.
					int newLevel = 0;
					List<CHMNode> destChildren = null;
					if (prevParent == null) {
						destChildren = this.Nodes;
					}
					else {
						destChildren = prevParent.ChildNodes;
						newLevel = prevParent.Level;
					}

					foreach (CHMNode n in allNodes) {
						CHMNode c = n;
						c.Level += newLevel;
					}

					// Offset 0 inserts before parent, 1 inserts right after it. If parent is not
					// among the container's children, nothing is inserted.
					int index = insertPosition == InsertPosition.Above ? 0 : 1;

					for (i = 0; i < destChildren.Count; i++) {
						CHMNode c = destChildren[i];
						if (c == parent) {
							destChildren.InsertRange(i + index, homeCHMNodes);
							break;
						}
					}
				}
			}

			// Passed by reference as the indexing switch, so an IndexingOff in one page carries
			// over to the pages after it in this file.
			bool firstNode = true;

			// Built only now, so links can reach both earlier documents and the pages of this
			// file.
			Hashtable nodeHT = CreateNodeHashtable(this);

			for (i = 0; i < htmlFilesArray.Count; i++) {
				String filename = htmlFilesArray[i];
				String headData = (String)frontMatterFiles[i];
				String data = headData + Environment.NewLine + (String)bodyArray[i];

				// Adds the page constant again, without the duplicate check that add performs.
				constants.Add(CSharpConstant(Path.GetFileName(filename), null));

				bool u;
				// No list is passed for unresolved links here. UpdateHeadersAndFooters resolves
				// all links again later and reports the ones that fail.
				data = UpdateHyperlinks(nodeHT, data, constants,
					null,
					out u);
				CHMNode n = (CHMNode)hashNodes[filename];
				// Index markers are replaced in data before it is written, and the entries are
				// stored on this page's node.
				n.IndexEntries.AddRange(GetIndexEntries(filename, sc, s, ref data, ref firstNode, warningMessages));

				using (StreamWriter sw = new StreamWriter(filename, false, writeEncoding)) {

					// next and prev are full paths to the neighbouring pages of this file, or "#"
					// at either end. UpdateHeadersAndFooters later replaces them with the
					// neighbours in the full tree.
					String next = i < htmlFilesArray.Count - 1 ? htmlFilesArray[i + 1] : "#";
					String prev = i > 0 ? htmlFilesArray[i - 1] : "#";

					sw.WriteLine("<html>");

					// The head is written without "</head>" so the scripts can be added before it
					// is closed; a document without a head gets an empty one.
					int pos = html_head.IndexOf("</head>", sc);
					sw.WriteLine(pos >= 0 ? html_head.Substring(0, pos) : "<head>");

					if (data.IndexOf("parser(", sc) >= 0)
						sw.WriteLine(scriptLinkFile);

					// zoom in zoom out script
					sw.WriteLine(scriptZoomImage);

					sw.WriteLine("</head>"); // use our own body

					// Any "</body>" in the configured opening tag is removed, because the page
					// writes its own close.
					sw.WriteLine(Quarelix.Core.Utils.StringEx.Replace(s.HtmlBodyOpenTag, "</body>", "", sc));

					String header, footer;

					header = footer = "";
					// A single page gets the first-page header and the last-page footer. The
					// first, last and middle pages get their own pairs.
					// UseMiddleHeaderFooterAlways forces the middle pair on every page.
					if (s.UseMiddleHeaderFooterAlways) {
						header = s.HtmlHeader;
						footer = s.HtmlFooter;
					}
					else {
						if (htmlFilesArray.Count == 1) {
							header = s.HtmlHeaderFirstPage;
							footer = s.HtmlFooterLastPage;
						}
						else {
							if (i == 0) {
								header = s.HtmlHeaderFirstPage;
								footer = s.HtmlFooterFirstPage;
							}
							else if (i == htmlFilesArray.Count - 1) {
								header = s.HtmlHeaderLastPage;
								footer = s.HtmlFooterLastPage;
							}
							else {
								header = s.HtmlHeader;
								footer = s.HtmlFooter;
							}
						}
					}

					// The markers are always written, even when the header or footer is empty, so
					// UpdateHeadersAndFooters can fill them later.
					sw.WriteLine(HEADER_OPEN);
					if (!string.IsNullOrEmpty(header)) {
						header = header.Replace("[next]", next);
						header = header.Replace("[prev]", prev);
						sw.WriteLine(header);
					}
					sw.WriteLine(HEADER_CLOSE);

					// Font sizes are replaced after index extraction, so the page text as written
					// is what gets changed.
					if (s.ReplaceFontSizes)
						data = ReplaceFontSizes(data);

					sw.WriteLine(data);

					sw.WriteLine(FOOTER_OPEN);
					if (!string.IsNullOrEmpty(footer)) {
						footer = footer.Replace("[next]", next);
						footer = footer.Replace("[prev]", prev);
						sw.WriteLine(footer);
					}
					sw.WriteLine(FOOTER_CLOSE);

					sw.WriteLine("</body>");
					sw.WriteLine("</html>");

				} // end using
			}

			return appendResult;
		}

		/// <summary>
		/// Builds a project list that re-creates the current tree. It makes one entry per source
		/// document, placed relative to the topic before its first node. The tree is walked in
		/// pre-order with an explicit stack; children are pushed in reverse so they pop in order,
		/// and h records each child's parent.
		/// </summary>
		public ProjectList.OutputFile ToProjectOutputFile() {
			ProjectList.OutputFile outputFile = new ProjectList.OutputFile();
			outputFile.ActiveFile = true;

			CHMNodeTopicMatcher nodeTopicMatcher = new CHMNodeTopicMatcher();
			nodeTopicMatcher.Append(GetAllNodes());

			// Roots are pushed in reverse so the first root is handled first.
			Stack stack = new Stack();
			for (int i = Nodes.Count - 1; i >= 0; i--) {
				stack.Push(Nodes[i]);
			}

			Hashtable h = new Hashtable();
			while (stack.Count > 0) {
				CHMNode n = (CHMNode) stack.Pop();
				for (int i = n.ChildNodes.Count - 1; i >= 0; i--) {
					stack.Push(n.ChildNodes[i]);
					h[n.ChildNodes[i]] = n;
				}

				// Only the first node of each appended file has OriginalFile, so each source
				// document yields one entry.
				if (n.OriginalFile == null) // only original files are added to project list
					continue;

				CHMNode parent = (CHMNode) h[n];

				ProjectList.Entry entry = null;
				FileInfo relativeTo = null;
				// A root entry gets a topic only when its roots sit between the roots of another
				// source. In that case it goes Below the root just before it. Otherwise the entry
				// has no topic or position.
				if (parent == null) {
					Hashtable isFirstNodesInSourcesPreceeding = new Hashtable();
					bool hasAnyNodeFollowingANodeFromASecondSource = false;
					bool isDocNode = true;
					CHMNode prevNode = null;
					for (int i = 0; i < Nodes.Count; i++) {
						CHMNode cPrev = Nodes[i];
						if (cPrev == n)
							isDocNode = false;
						else if (isDocNode){
							prevNode = cPrev;
						}
						if (cPrev.SourceFile != n.SourceFile){
							if (isDocNode){
								isFirstNodesInSourcesPreceeding[cPrev.SourceFile] = cPrev;
							}
							else{
								if (isFirstNodesInSourcesPreceeding.ContainsKey(cPrev.SourceFile)) {
									hasAnyNodeFollowingANodeFromASecondSource = true;
									break;
								}
							}
						}
					}
					entry = new ProjectList.Entry();
					entry.ContentFile = n.OriginalFile;
					// prevNode is set here, because the flag needs a root from another source
					// before n.
					if (hasAnyNodeFollowingANodeFromASecondSource) {
						entry.InsertPosition = InsertPosition.Below;
						entry.Topic = prevNode.InvariantNameThenName;
						relativeTo = prevNode.OriginalFile2;
					}
				} // end if (parent == null)
				else {
					// A first child is Nested under its parent; any other child goes Below its
					// previous sibling.
					bool isFirstChild = (parent.ChildNodes[0] == n);
					if (isFirstChild) {
						entry = new ProjectList.Entry();
						entry.ContentFile = n.OriginalFile;
						entry.Topic = parent.InvariantNameThenName;
						entry.InsertPosition = InsertPosition.Nested;
						relativeTo = parent.OriginalFile2;
					}
					else {
						CHMNode prevNodeSibling = parent.ChildNodes[parent.ChildNodes.IndexOf(n) - 1];
						entry = new ProjectList.Entry();
						entry.ContentFile = n.OriginalFile;
						entry.Topic = prevNodeSibling.InvariantNameThenName;
						entry.InsertPosition = InsertPosition.Below;
						relativeTo = prevNodeSibling.OriginalFile2;
					}
				}

				// project references must be unique
				if (!string.IsNullOrEmpty(entry.Topic) && nodeTopicMatcher.IsAmbiguous(entry.Topic)) {
					// Raised when the topic text matches more than one node. The message names
					// every document holding that header text.
					List<CHMNode> nodes = nodeTopicMatcher.GetAmbiousNodes(entry.Topic);
					string msg1 = " All documents which contain the same header text: " + string.Join(", ", (from x in nodes
														   select (x.OriginalFile2.Name)).ToArray());
					throw new ArgumentException(Quarelix.Core.Utils.StringEx.Format2("{0} is inserted relative to topic '{1}' in {2}, but that topic is not unique. To fix this error, edit the document and change the header text or use a [CHM InvariantName=\"...\"] tag.", entry.ContentFile.Name, entry.Topic, relativeTo.Name) + msg1);
				}

				outputFile.Entries.Add(entry);
			}

			return outputFile;
		}

		/// <summary>
		/// Groups nodes for link lookup, with keys ignoring case. The "" key maps to every node in
		/// pre-order; each source file name without extension maps to that file's nodes. Example:
		/// nodes from Guide_raw.html are found under "Guide_raw".
		/// </summary>
		private static Hashtable CreateNodeHashtable(CHMDocument doc) {
			Hashtable nodeHT = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

			List<CHMNode> allNodesList = doc.GetAllNodes();
			// Links that start with '#' and name no document look up this key, so they can match
			// any topic in the project.
			nodeHT[""] = allNodesList; // use current project nodes by default

			foreach (CHMNode n in allNodesList) {
				String filename = Path.GetFileNameWithoutExtension(n.SourceFile);

				List<CHMNode> array = (List<CHMNode>) nodeHT[filename];
				if (array == null) {
					array = new List<CHMNode>();
					nodeHT[filename] = array;
				}

				array.Add(n);
			}

			return nodeHT;
		}

		private static String UpdateHyperlinks(Hashtable nodeHT, String content, List<Constant> constants, List<String> unresolvedLinks, out bool changed) {

			changed = false;

			StringComparison sc = StringComparison.InvariantCultureIgnoreCase;
			int startIndex = 0;
			int i;

			StringBuilder sb = new StringBuilder();

			while ((i = content.IndexOf("href", startIndex, sc)) >= 0) {

				// Without two more quotes the scan stops, and the rest is copied unchanged.
				int j = content.IndexOf("\"", i + 1);
				int k = content.IndexOf("\"", j + 1);

				if (j < 0 || k < 0) {
					break;
				}

				String x = content.Substring(j + 1, k - (j + 1));

				if (x.IndexOf("file://", StringComparison.InvariantCultureIgnoreCase) >= 0) {
					String y = x.Replace("file://", "");
					String fileHref = y.TrimStart('/', '\\').Replace("\\", "/");

					String z = content.Substring(startIndex, j + 1 - startIndex);
					int zi = z.LastIndexOf("href", sc);
					z = z.Substring(0, zi);

					sb.Append(z);
					sb.Append(string.Format(" onclick=\"parser('{0}')\" style=\"text-decoration:underline;color:green;cursor:hand", fileHref));

					changed = true;
				}
				else {
					CHMNode n = null;

					String sourceFile = null;
					String internalHref = null;
					bool hasHashMark = false;

					// The document part is the text before '#', and the anchor is the text after
					// it.
					if (x.StartsWith("#") || x.StartsWith(".")) {
						int location = x.IndexOf('#');
						sourceFile = location >= 0 ? x.Substring(0, location) : x;

						String filename = "";
						internalHref = location >= 0 ? x.Substring(location + 1) : "";
						hasHashMark = true;

						// Example: ./Guide.docx#Setup gives key "Guide_raw" and anchor "Setup".
						// Only source files named with "_raw" can match a link to a Word document.
						if (sourceFile.EndsWith(".docx", sc) || sourceFile.EndsWith(".doc", sc)) {
							int lastIndex = sourceFile.LastIndexOfAny(new char[] { '\\', '/' });
							filename = lastIndex >= 0 ? sourceFile.Substring(lastIndex) : sourceFile; // strip off path info
							filename = Path.GetFileNameWithoutExtension(filename);
							filename = Uri.UnescapeDataString(filename) + "_raw"; // bypass hyperlink resolution since this bookmark not indexed due to Word bug when using "Web Page (Filtered)" option.
						}

						// An unknown key gives an empty candidate list, which leaves the link
						// unresolved.
						List<CHMNode> nodes = (List<CHMNode>) nodeHT[filename];
						if (nodes == null)
							nodes = new List<CHMNode>();

						// First pass: the first node with an anchor equal to the target, ignoring
						// case and a leading '#'. With no anchor, the first candidate node wins.
						bool bestIsNodeName = false;
						foreach (CHMNode x_ in nodes) {
							CHMNode n_ = (CHMNode)x_;
							if (internalHref.Length > 0) {
								foreach (CHMAnchor s in n_.Anchors) {
									CHMAnchor s_ = s;
									String saref = s_.Anchor.TrimStart('#');

									if (string.Compare(internalHref, saref, true) == 0) {
										n = n_;
										bestIsNodeName = s_.InHeader;
										break;
									}
								}
							}
							else {
								n = n_;
								break;
							}
						}

						// Second pass: the first anchor that starts with the target text.
						if (n == null) {
							foreach (CHMNode x_ in nodes) {
								CHMNode n_ = (CHMNode)x_;
								bestIsNodeName = true;
								foreach (CHMAnchor s in n_.Anchors) {
									CHMAnchor s_ = s;
									String saref = s_.Anchor.TrimStart('#');
									if (saref.StartsWith(internalHref, sc)) {
										n = n_;
										bestIsNodeName = s_.InHeader;
										break;
									}
								}
								if (n != null)
									break;
							}
						}

						// When the match was a heading anchor, the fragment is dropped so the link
						// opens the page top.
						if (bestIsNodeName)
							internalHref = "";
					}

					// Only the value is replaced, by the node's Local path plus any fragment. The
					// closing quote follows from the next copy.
					if (n != null) {
						changed = true;

						String filename = n.Local;

						sb.Append(content.Substring(startIndex, j + 1 - startIndex));
						sb.Append(filename);
						if (internalHref.Length > 0)
							sb.Append("#").Append(internalHref);
					}
					else {
						// Unresolved links are copied as they were. Only those that had a '#' or
						// '.' form are reported.
						if (hasHashMark && nodeHT.Count > 0 && unresolvedLinks != null)
							unresolvedLinks.Add(x);
						sb.Append(content.Substring(startIndex, k - startIndex));
					}
				}

				// The next search starts at this value's closing quote.
				startIndex = k;
			} // end while

			sb.Append(content.Substring(startIndex));

			return sb.ToString();
		}

		/// <summary>
		/// Adds the constant unless one with the same name and url, compared ignoring case, is
		/// already listed.
		/// </summary>
		private static void add(String fn, String bookmark, List<Constant> list) {
			Constant c = CSharpConstant(fn, bookmark);
			foreach (Constant x in list) {
				Constant c_ = (Constant)x;
				if (string.Compare(c.name, c_.name, true) == 0 && string.Compare(c.url, c_.url, true) == 0)
					return;
			}
			list.Add(c);
		}

		/// <summary>
		/// Rebuilds an img tag from tokens in list order, each preceded by one space.
		/// </summary>
		private static String ToString(List<Token> list) {
			StringBuilder sb = new StringBuilder();
			sb.Append("<img");
			foreach (Token t in list)
				sb.Append(" ").Append(t.ToString());
			sb.Append(">");
			return sb.ToString();
		}

		/// <summary>
		/// Walks up to the folder just below the root and returns its name. Example: C:\a\b\c gives
		/// "a".
		/// </summary>
		private static String GetFirstFolderName(String fn) {
			DirectoryInfo di = new DirectoryInfo(fn);
			while (di != null) {
				if (di.Parent != null && di.Parent.Parent == null)
					break;
				di = di.Parent;
			}
			return di.Name;
		}

		// an img src may contain a bogus relative path, so we'll try to resolve the correct path
		private static FileInfo FindTruePath(String fn, IList<String> folders, List<String> warningMessages) {

			// Tries in order: the path as given and relative to each folder; paths with "../"
			// searched upward from each folder; re-rooting under a special folder, the root or
			// each folder; and finally every drive. It warns and returns null when all fail.
			String initialFn = fn;
			fn = Uri.UnescapeDataString(fn);

			if (fn.StartsWith("file:", StringComparison.InvariantCultureIgnoreCase))
				fn = fn.Substring(5).TrimStart('/');

			// Only paths that do not start with ".." or "/" are tried here; a leading "./" is
			// removed first.
			foreach (String x in folders) {
				String sf = (String)x;
				if (!fn.StartsWith("..") && !fn.StartsWith("/")) {
					String fn_ = fn;
					if (fn_.StartsWith("./"))
						fn_ = fn_.Substring(2);
					try {
						if (File.Exists(fn_))
							return new FileInfo(fn_);
					}
					catch { }

					try {
						String fn1 = Path.Combine(sf, fn_);
						if (File.Exists(fn1))
							return new FileInfo(fn1);
					}
					catch { }
				}
			}

			// Example: "../../img/a.png" gives upDelta 2 and fn "img/a.png". From D:\x\y the match
			// at halfDelta 1, D:\x\img\a.png, is returned right away. Otherwise the nearest
			// existing match is returned once the walk ends.
			fn = fn.TrimStart('/');

			int upDelta = 0;
			while (fn.StartsWith("../")) {
				fn = fn.Substring(3);
				upDelta++;
			}

			if (upDelta > 0) {

				foreach (String x in folders) {
					String sf = (String)x;
					int halfDelta = upDelta / 2;

					DirectoryInfo di = new DirectoryInfo(sf);
					FileInfo backChoice = null;
					int delta = 0;
					while (di != null) {
						String fn2 = Path.Combine(di.FullName, fn);
						if (File.Exists(fn2)) {
							if (delta == halfDelta) // we allow up to 1/2 the overshoot
								return new FileInfo(fn2);
							if (backChoice == null) // we store the nearest possible backtrack
								backChoice = new FileInfo(fn2);
						}
						di = di.Parent;
						delta++;
					}
					if (backChoice != null)
						return backChoice;
				}
			}

			// Maps the last folder name of each special folder to its full path. A path whose
			// first folder has such a name can then be re-rooted on this machine.
			Hashtable ht = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			foreach (Environment.SpecialFolder x in Enum.GetValues(typeof(Environment.SpecialFolder))) {
				Environment.SpecialFolder sf = (Environment.SpecialFolder) x;
				String path = Environment.GetFolderPath(sf);
				if (string.IsNullOrEmpty(path))
					continue;
				String name = new DirectoryInfo(path).Name;
				ht[name] = path;
			}

			// A path without a colon gets a leading slash, so FileInfo treats it as rooted.
			fn = fn.TrimStart('/');
			if (fn.IndexOf(':') < 0)
				fn = "/" + fn;
			FileInfo fi = new FileInfo(fn);
			DirectoryInfo dir = fi.Directory;

			String root = null;
			String sroot = null;

			Stack stack = new Stack();

			// With no directory, the text is split by hand: the first part is the root, the second
			// the lookup start, the rest pushed in order.
			if (dir == null) {
				String[] tree = Quarelix.Core.Utils.StringEx.SplitAndTrim(fn, new char[] { '/', '\\' });
				for (int i = tree.Length - 1; i >= 1; i--)
					stack.Push(tree[i]);

				if (tree.Length > 0) {
					root = tree[0];
					if (tree.Length > 1)
						sroot = tree[1];
				}
				else {
					root = "";
					if (warningMessages != null)
						warningMessages.Add("Cannot find root directory for img src: " + initialFn);
				}
			}
			else {
				if (dir.Root != null)
					root = dir.Root.FullName;
				else {
					root = "";
					if (warningMessages != null)
						warningMessages.Add("Cannot find root directory for img src: " + initialFn);
				}

				stack.Push(fi.Name);
				while (dir != null) {
					stack.Push(dir.Name);
					if (dir.Parent != null && dir.Parent.Parent == null)
						break;
					dir = dir.Parent;
				}

				// Example: for /Users/x/a.png the stack pops Users, x, a.png. sroot starts at the
				// special folder named Users, if one exists, and the first popped part is not
				// added to it.
				sroot = (String)ht[dir.Name];
			}

			// Each folder tries three candidates: the re-rooted special-folder path, the path
			// under its own root, and the path under the folder.
			foreach (String x in folders) {
				String sf = (String)x;
				String fullpath = sf;
				bool first = true;
				while (stack.Count > 0) {
					String s = (String)stack.Pop();
					root = Path.Combine(root, s);
					fullpath = Path.Combine(fullpath, s);
					if (sroot != null) {
						if (!first)
							sroot = Path.Combine(sroot, s);
					}
					first = false;
				}

				if (sroot != null && File.Exists(sroot))
					return new FileInfo(sroot);

				if (File.Exists(root))
					return new FileInfo(root);

				if (File.Exists(fullpath))
					return new FileInfo(fullpath);
			}

			// Tries ever longer tail parts of the path on every drive. A later match overwrites an
			// earlier one, so the longest tail that exists wins. Errors here are ignored.
			try {
				DriveInfo[] drives = DriveInfo.GetDrives();
				String[] array = fn.Split(new char[] { '/', '\\' });
				String filename = array[array.Length - 1];
				FileInfo returnFI = null;
				for (int i = array.Length - 2; i >= 0; i--) {
					filename = array[i] + Path.DirectorySeparatorChar + filename;
					foreach (DriveInfo d in drives) {
						String root_ = Path.Combine(d.ToString(), filename);
						if (File.Exists(root_))
							returnFI = new FileInfo(root_);
					}
				}
				if (returnFI != null)
					return returnFI;
			}
			catch { }

			// The warning shows the unescaped path.
			if (warningMessages != null)
				warningMessages.Add("Cannot find image file: " + Uri.UnescapeDataString(initialFn));

			return null;
		}

		/// <summary>
		/// For each img tag, resolves src with FindTruePath. An image outside the output folder is
		/// copied into "&lt;html name&gt;_files" under it and src is rewritten; every found image
		/// path goes into tempFiles. The tag is then written twice inside links: the visible copy
		/// with its own id and size, and a hidden "zoom" copy without width or height. Clicking
		/// either one calls zoomImage to swap them.
		/// </summary>
		public static String ReplaceImgTokens(String content, String outputFolder, String htmlFilename, List<String> tempFiles, List<String> warningMessages) {

			// The prefix test below needs the trailing separator, so that C:\out2 is not taken as
			// inside C:\out.
			String outputFolderWithSlash = new DirectoryInfo(outputFolder).FullName;
			if (!outputFolder.EndsWith("" + Path.DirectorySeparatorChar)) {
				outputFolderWithSlash = outputFolderWithSlash + Path.DirectorySeparatorChar;
			}

			// This folder is created even when the content holds no images.
			String htmlFilesFolder = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(htmlFilename) + "_files");

			if (!Directory.Exists(htmlFilesFolder))
				Directory.CreateDirectory(htmlFilesFolder);

			// Search folders: the source HTML's folder, plus the output folder when it differs.
			List<String> folders = new List<String>();
			String dir = Path.GetDirectoryName(htmlFilename);
			folders.Add(dir);
			if (!DirUtil.AreEqual(dir, outputFolder))
				folders.Add(outputFolder);

			StringBuilder sb = new StringBuilder();

			int startIndex = 0;
			int i;
			int copyIndex = 0;

			while ((i = content.IndexOf("<img", startIndex, StringComparison.InvariantCultureIgnoreCase)) >= 0) {

				// Text before the tag is copied; the tag itself is replaced by the two links
				// below.
				sb.Append(content.Substring(copyIndex, i - copyIndex));
				copyIndex = i;

				// A tag with no '>' ends the scan, and the rest, including that tag, is copied
				// unchanged.
				int j = content.IndexOf(">", i);
				if (j < 0) {
					break;
				}

				// i + 5 skips "<img" and the character after it.
				List<Token> finalList = GetTokens(content, i + 5, j);

				Token id = null, style = null;

				foreach (Token t in finalList) {
					Token t_ = (Token)t;
					if (string.Compare(t_.Name, "id", true) == 0)
						id = t_;
					else if (string.Compare(t_.Name, "style", true) == 0)
						style = t_;
					else if (string.Compare(t_.Name, "src", true) == 0) {
						bool attemptedCopy = false;
						try {
							FileInfo fi1 = FindTruePath(t_.Value, folders, warningMessages);
							attemptedCopy = true;

							if (fi1 != null && File.Exists(fi1.FullName)) {
								// Images already inside the output folder are used in place and
								// only recorded.
								bool isMatch = fi1.FullName.StartsWith(outputFolderWithSlash, StringComparison.InvariantCultureIgnoreCase);

								if (!isMatch) {
									String name = Path.GetFileNameWithoutExtension(fi1.Name);
									String ext = Path.GetExtension(fi1.Name);

									// Picks the first free name: a.png, then a1.png, a2.png and so
									// on.
									int i_ = 0;
									FileInfo fi2 = null;
									do {
										String filename = i_ == 0 ? fi1.Name : name + i_ + ext;
										fi2 = new FileInfo(Path.Combine(htmlFilesFolder, filename));
										i_++;
									} while (File.Exists(fi2.FullName));

									tempFiles.Add(fi2.FullName);

									File.Copy(fi1.FullName, fi2.FullName);

									// The relative path works because pages are written into the
									// output folder, the parent of the _files folder.
									t_.Value = fi2.Directory.Name + "/" + fi2.Name;
								}
								else
									tempFiles.Add(fi1.FullName);
							}
						}
						catch (Exception e) {
							// A failure here leaves src as it was and adds a warning.
							if (warningMessages != null)
								warningMessages.Add("Error finding img tag src true path: [" + t_.Value + "] Error Message: " + e.Message + " Error Type: " + e.GetType().FullName + " Got here 1: " + attemptedCopy);
						}
					}
				}

				// A missing id or style is added so the two copies can be told apart and toggled.
				// Example: an image with no id gets ids img7 and img7zoom.
				if (id == null) {
					id = new Token { Name = "id", Value = "img" + (imgId++), HasValue = true, QuotChar = "\"" };
					finalList.Add(id);
				}
				if (style == null) {
					style = new Token { Name = "style", Value = "border:0", HasValue = true, QuotChar = "\"" };
					finalList.Add(style);
				}

				// str1 is built before the tokens are changed, so it keeps the original id, style
				// and size.
				String oid = id.Value;
				String zid = oid + "zoom";
				String str1 = ToString(finalList);

				id.Value = zid;
				style.Value += ";display:none";

				// Without width and height the zoomed copy shows the image at its natural size.
				for (int k = finalList.Count - 1; k >= 0; k--) {
					Token t_ = (Token)finalList[k];
					if (string.Compare(t_.Name, "width", true) == 0 || string.Compare(t_.Name, "height", true) == 0)
						finalList.RemoveAt(k);
				}

				String str2 = ToString(finalList);

				// The first link shows the zoom copy and hides the original; the second does the
				// reverse.
				sb.AppendLine();
				sb.AppendLine(String.Format("<a href=\"javascript:zoomImage('{0}', '{1}')\">{2}</a>",
					zid, oid, str1));
				sb.AppendLine(String.Format("<a href=\"javascript:zoomImage('{0}', '{1}')\">{2}</a>",
					oid, zid, str2));

				startIndex = j + 1;
				copyIndex = startIndex;
			}

			sb.Append(content.Substring(copyIndex));

			return sb.ToString();
		}

		/// <summary>
		/// Parses the attributes, then reads extra attributes from lines of the alt text that
		/// contain '='. Example: alt="Diagram\nwidth=400" becomes alt "Diagram" plus width=400, and
		/// the original height is dropped. An added attribute replaces a same-named original at the
		/// original's position, and an empty alt is removed.
		/// </summary>
		private static List<Token> GetTokens(String content, int startIndex, int endIndex) {

			List<Token> tokens = new List<Token>();

			GetTokens(content, startIndex, endIndex, tokens);

			Token altToken = null;
			foreach (Token t in tokens) {
				Token t_ = t as Token;
				if (string.Compare(t_.Name, "alt", true) == 0) {
					altToken = t_;
					break;
				}
			}
			if (altToken != null) {
				String value = altToken.Value;
				// Surrounding double quotes are trimmed, and the value is split on LF only.
				String[] alts = value.Trim(new char[] { '"' }).Split(new char[] { '\n' });

				// we want to normalize newlines before checking for "=" sign
				StringBuilder sb = new StringBuilder();
				List<Token> list = new List<Token>();
				for (int i = 0; i < alts.Length; i++) {
					if (alts[i].IndexOf('=') >= 0)
						GetTokens(alts[i], 0, alts[i].Length, list);
					else {
						if (sb.Length > 0)
							sb.Append("\n");
						sb.Append(alts[i]);
					}
				}
				altToken.Value = sb.ToString();

				// Name lookup ignoring case; when a name repeats, the last token with it wins.
				Hashtable h = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
				foreach (Token t in tokens) {
					Token t_ = t as Token;
					h[(object)t_.Name] = t_;
				}

				// Giving one dimension in alt drops the other original one.
				foreach (Token t in list) {
					Token t_ = t as Token;
					if (string.Compare(t_.Name, "width", true) == 0)
						h.Remove("height");
					else if (string.Compare(t_.Name, "height", true) == 0)
						h.Remove("width");
				}

				if (altToken.Value.Length == 0)
					h.Remove(altToken.Name);

				// New names are appended at the end, while names already present keep their first
				// position.
				tokens.AddRange(list);
				foreach (Token t in list) {
					Token t_ = t as Token;
					h[(object)t_.Name] = t_;
				}

				// Each name is written once, at its first position, with the token h holds for it.
				List<Token> x = new List<Token>();
				foreach (Token t in tokens) {
					Token t_ = t as Token;
					Token t_2 = (Token)h[(object)t_.Name];
					if (t_2 != null) {
						x.Add(t_2);
						h.Remove(t_.Name);
					}
				}

				tokens = x;
			}

			return tokens;
		}

		/// <summary>
		/// Character state machine over [startIndex, endIndex). A quote toggles quoted mode, and
		/// the closing quote emits the token with that quote character. Unquoted values end at
		/// whitespace, and a bare name ends when another name starts after a space. Example:
		/// src="a.png" width=40 border gives src (quoted), width 40 (unquoted) and border with no
		/// value.
		/// </summary>
		private static void GetTokens(String content, int startIndex, int endIndex, List<Token> tokens) {
			bool inToken = false;
			bool withValue = false;
			StringBuilder name = new StringBuilder(), value = new StringBuilder();
			String quotChar = "";
			bool hasSpace = false;
			for (int i = startIndex; i < endIndex; i++) {
				char c = content[i];
				// Either quote character opens or closes quoted mode; the closing one need not
				// match the opening one.
				if (c == '"' || c == '\'') {
					quotChar = "" + c;
					inToken = !inToken;
					if (!inToken) {
						tokens.Add(new Token {Name = name.ToString(), Value = value.ToString(), HasValue = withValue, QuotChar = quotChar });
						quotChar = "";
						name.Length = 0;
						value.Length = 0;
						withValue = false;
						hasSpace = false;
					}
				}
				else {
					if (inToken)
						value.Append(c);
					else {
						// Spaces between '=' and an unquoted value are skipped, since the value is
						// still empty.
						if (withValue) {
							if (char.IsWhiteSpace(c)) {
								if (value.Length > 0) {
									tokens.Add(new Token { Name = name.ToString(), Value = value.ToString(), HasValue = withValue, QuotChar = quotChar });
									withValue = false;
									name.Length = 0;
									value.Length = 0;
									hasSpace = false;
								}
							}
							else
								value.Append(c);
						}
						else {
							if (c == '=') {
								withValue = true;
								quotChar = "";
								hasSpace = false;
							}
							else {
								// A space after a name only marks it; the token is emitted when
								// the next name starts.
								if (char.IsWhiteSpace(c)) {
									if (name.Length > 0)
										hasSpace = true;
								}
								else {
									if (hasSpace) {
										tokens.Add(new Token { Name = name.ToString(), Value = value.ToString(), HasValue = withValue, QuotChar = quotChar });
										withValue = false;
										name.Length = 0;
										value.Length = 0;
										hasSpace = false;
									}
									name.Append(c);
								}
							}
						}
					}
				}
			} // end for (int i = startIndex; i < endIndex; i++)

			// Emits a trailing bare name or unquoted value that no later character closed.
			if (name.Length > 0) { // there were not enough tokens to close it out
				tokens.Add(new Token { Name = name.ToString(), Value = value.ToString(), HasValue = withValue, QuotChar = quotChar });
			}
		}

		/// <summary>
		/// Matches the bare column name or a dotted sub-field, ignoring case.
		/// </summary>
		private static bool isAnchors(string s) {
			StringComparison c = StringComparison.InvariantCultureIgnoreCase;
			return string.Compare(s, "Anchors", true) == 0 || s.StartsWith("Anchors.", c);
		}

		private static bool isIndexEntries(string s) {
			StringComparison c = StringComparison.InvariantCultureIgnoreCase;
			return string.Compare(s, "IndexEntries", true) == 0 || s.StartsWith("IndexEntries.", c);
		}

		/// <summary>
		/// Writes one or more delimited lines per node, with columns taken from OutputTokens. A
		/// column wrapped in the literal character is written as constant text. "Anchors" gives one
		/// anchor per line, and "IndexEntries[.Field]" one index entry per line. Any other column
		/// is read from the node's Tokens. Example: columns Title,Anchors on a node with anchors a
		/// and b give the lines Intro,a and Intro,b.
		/// </summary>
		public static String TokensToString(AdvancedOptions options, IEnumerable<CHMNode> nodes) {
			char tokensSplitChar = options.TokenSplitChar.Length > 0 ? options.TokenSplitChar[0] : ',';
			String[] tokensArray = Quarelix.Core.Utils.StringEx.SplitAndTrim(options.OutputTokens, new char[] { tokensSplitChar });
			char quoteChar = options.OutputQuoteChar.Length > 0 ? options.OutputQuoteChar[0] : '"';
			char literalChar = options.TokenLiteralChar.Length > 0 ? options.TokenLiteralChar[0] : '"';
			String delimChar = options.OutputDelimChar.Replace("<tab>", "\t").Replace("<space>", " ").Replace("<none>", "");
			String newline = options.OutputNewline.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
			String literalCharString = "" + literalChar;

			// check to see if anchors or indexEntries are being used
			bool hasAnchors = tokensArray.Where(s => isAnchors(s)).FirstOrDefault() != null;
			// These flags only decide how many lines a node produces.
			bool hasIndexEntries = tokensArray.Where(s => isIndexEntries(s)).FirstOrDefault() != null;

			if (tokensArray.Length == 0)
				return string.Empty;

			String quoteString = "" + quoteChar;
			String quoteStringTwice = quoteString + quoteString;
			StringBuilder csv = new StringBuilder();

			if (options.OutputHeaderRow) {
				// headings
				for (int j = 0; j < tokensArray.Length; j++) {
					if (j > 0)
						csv.Append(delimChar);
					csv.Append(tokensArray[j]);
				}
				csv.Append(newline);
			}

			foreach (CHMNode n in nodes) {

				// A node produces as many lines as its largest used list, and at least one.
				int times = 1;

				if (hasAnchors && n.Anchors.Count > times)
					times = n.Anchors.Count;
				if (hasIndexEntries && n.IndexEntries.Count > times)
					times = n.IndexEntries.Count;

				// each loop represents one line, but a single node could have
				// multiple anchors
				for (int k = 0; k < times; k++) {

					bool hasContent = false;
					StringBuilder lineSB = new StringBuilder();

					// for each token, produce a comma separated value
					for (int j = 0; j < tokensArray.Length; j++) {
						if (j > 0)
							lineSB.Append(delimChar);
						String token = tokensArray[j];
						// Example: with the literal character ", the column "v1" is written as v1.
						bool isLiteral = token.StartsWith(literalCharString) && token.EndsWith(literalCharString);
						Object ret = null;

						if (isLiteral) {
							ret = token.Trim(new char[] { literalChar });
						} else {
							if (string.Compare(token, "Anchors", true) == 0)
								ret = k < n.Anchors.Count ? n.Anchors[k].Anchor : null;
							else if (isIndexEntries(token)) {
								if (k < n.IndexEntries.Count) {
									// The trailing dot makes tokens[1] always exist.
									// "IndexEntries" alone gives "" and so Name;
									// "IndexEntries.DisplayName" gives DisplayName. Any other
									// field is read from the entry's own key/value table.
									String token2 = token + ".";
									String[] tokens = token2.Split('.');
									String t = tokens[1];
									if (t.Length == 0 || string.Compare(t, "Name", true) == 0)
										ret = n.IndexEntries[k].Name;
									else if (string.Compare(t, "UncleanName", true) == 0)
										ret = n.IndexEntries[k].UncleanName;
									else if (string.Compare(t, "DisplayName", true) == 0)
										ret = n.IndexEntries[k].DisplayName;
									else
										ret = n.IndexEntries[k].tokens[t];
								}
							}
							else
								ret = n.Tokens[token];
						}

						String cell = ret == null ? "" : ret.ToString();
						if (cell.Length > 0)
							hasContent = true;

						// csv escape if contains a quote, delimiter, or newline
						bool quote = false;
						// Always quotes every cell. Normal quotes a cell holding the quote
						// character, the line end or the delimiter. NormalNeverLiterals does the
						// same except for literal columns. Other modes never quote. Example: say
						// "hi" becomes "say ""hi""".
						if (options.QuoteMode == QuoteMode.Always)
							quote = true;
						else if (options.QuoteMode == QuoteMode.Normal
							|| (options.QuoteMode == QuoteMode.NormalNeverLiterals && !isLiteral)) {
							if (cell.IndexOf(quoteChar) >= 0
								|| cell.Contains(newline)
								|| (delimChar.Length > 0 && cell.Contains(delimChar)))
								quote = true;
						}
						if (quote)
							cell = quoteString + cell.Replace(quoteString, quoteStringTwice) + quoteString;

						lineSB.Append(cell);
					}

					// A line whose cells are all empty is skipped. A non-empty literal column
					// therefore keeps every line.
					if (hasContent) {
						csv.Append(lineSB);
						csv.Append(newline);
					}
				} // end for( int k = 0; k < t; k++ )
			} // foreach node

			return csv.ToString();
		}

		/// <summary>
		/// Sorts the shared constants in place, which also changes their order for later calls.
		/// Then writes a static class holding CHMFile, one readonly string per distinct name, and a
		/// ShowHelp method calling Help.ShowHelp with HelpNavigator.Topic. A repeated name keeps
		/// its first url and adds a warning when a later url differs.
		/// </summary>
		public String GetCSharpConstantDefinitionsCode(String @namespace, String className, FileInfo chmFile, List<String> warningMessages) {
			String last = "";
			String lastAnchor = "";

			// sort the keywords
			constants.Sort();

			// The generated file's usings match the Form, Help and HelpNavigator types the class
			// uses.
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("using System;");
			sb.AppendLine("using System.Windows.Forms;");
			sb.AppendLine();
			sb.AppendLine("namespace " + @namespace + " {");
			sb.AppendLine("public static class " + className + " {");
			sb.AppendLine();
			sb.AppendLine("\tpublic static readonly String CHMFile = \"" + chmFile.Name + "\";");
			foreach (Constant x in constants) {
				Constant c = (Constant)x;
				// Names are compared ignoring case, as Sort ordered them, so equal names are
				// adjacent.
				if (string.Compare(c.name, last, true) == 0) {
					if (warningMessages != null && string.Compare(c.url, lastAnchor, true) != 0)
						warningMessages.Add("URL mismatch: " + c.name + " " + lastAnchor + " " + c.url);
				}
				else
					sb.AppendLine(c.ToString());

				last = c.name;
				lastAnchor = c.url;
			}

			sb.AppendLine();
			sb.AppendLine("\tpublic static void ShowHelp(Form f, String constant) {");
			sb.AppendLine("\t\tHelp.ShowHelp(f, CHMFile, HelpNavigator.Topic, constant);");
			sb.AppendLine("\t}");
			sb.AppendLine("}");
			sb.AppendLine("}");

			return sb.ToString();
		}

		/// <summary>
		/// Second pass, to run after every file is appended. It resolves links against the whole
		/// tree, fills header and footer blocks with next and previous pages across documents, and
		/// then warns about unresolved links and about anchors used in more than one topic. h["" ]
		/// holds the roots so GetNextNode can move between top-level topics.
		/// </summary>
		public void UpdateHeadersAndFooters(bool LinkBlankHeaders, List<String> warningMessages) {
			Hashtable h = new Hashtable();
			h[""] = Nodes;
			Hashtable nodeHT = CreateNodeHashtable(this);

			// Unresolved links are collected only when there is a place to report them.
			List<String> unresolvedLinks = warningMessages == null ? null : new List<String>();
			UpdateHeadersAndFooters(nodeHT, this, Nodes, null, h, new Hashtable(), LinkBlankHeaders, warningMessages, unresolvedLinks);

			if (unresolvedLinks != null && unresolvedLinks.Count > 0) {
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("The following hyperlinks cannot be resolved, but may resolve when another document is added:");
				foreach (String s in unresolvedLinks)
					sb.Append("\n").Append(s);
				warningMessages.Add(sb.ToString());
			}

			// Anchors are grouped ignoring case and a leading '#'; any anchor found on two or more
			// nodes is listed with each topic and its source file.
			if (warningMessages != null) {
				Hashtable anchors = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
				foreach (CHMNode n in GetAllNodes()) {
					CHMNode n_ = n;
					foreach (CHMAnchor a in n_.Anchors) {
						String anchor = a.Anchor.TrimStart(new char[] { '#' });
						List<CHMNode> list = (List<CHMNode>)anchors[anchor];
						if (list == null) {
							list = new List<CHMNode>();
							anchors[anchor] = list;
						}
						list.Add(n_);
					}
				}

				StringBuilder sb = new StringBuilder();
				foreach (DictionaryEntry x in anchors) {
					String anchor = (String)x.Key;
					List<CHMNode> list = (List<CHMNode>)x.Value;
					if (list.Count > 1) {
						sb.AppendLine(Quarelix.Core.Utils.StringEx.Format2("Duplicate anchor '{0}' found in these topics:", anchor));
						foreach (CHMNode n in list) {
							CHMNode n_ = n;
							sb.AppendLine(n_.Name + " : " + Path.GetFileName(n_.SourceFile));
						}
					}
				}

				if (sb.Length > 0) {
					warningMessages.Add(sb.ToString());
				}
			}
		}

		/// <summary>
		/// Pre-order recursion over the tree; parent and previous links are kept in htParent and
		/// htPrev.
		/// </summary>
		private static void UpdateHeadersAndFooters(Hashtable nodeHT, CHMDocument doc, List<CHMNode> list, CHMNode parent, Hashtable htParent, Hashtable htPrev, bool LinkBlankHeaders, List<String> warningMessages, List<String> unresolvedLinks) {
			for (int i = 0; i < list.Count; i++) {
				CHMNode n = list[i];
				// The parent must be recorded first, because GetNextNode walks up through
				// htParent.
				htParent[n] = parent;
				CHMNode next = GetNextNode(n, htParent, LinkBlankHeaders);

				// next always comes later in pre-order, so its htPrev entry is set before that
				// node is handled.
				if (next != null)
					htPrev[next] = n;

				CHMNode prev = (CHMNode) htPrev[n];

				// Children are handled before this node's own page is rewritten.
				UpdateHeadersAndFooters(nodeHT, doc, n.ChildNodes, n, htParent, htPrev, LinkBlankHeaders, warningMessages, unresolvedLinks);

				Settings s = n.Settings;
				String header = "";
				String footer = "";

				if (s != null) {

					if (s.UseMiddleHeaderFooterAlways) {
						header = s.HtmlHeader;
						footer = s.HtmlFooter;
					}
					else {
						if (next == null && prev == null) {
							header = s.HtmlHeaderFirstPage;
							footer = s.HtmlFooterLastPage;
						}
						else {
							if (prev == null) {
								header = s.HtmlHeaderFirstPage;
								footer = s.HtmlFooterFirstPage;
							}
							else if (next == null) {
								header = s.HtmlHeaderLastPage;
								footer = s.HtmlFooterLastPage;
							}
							else {
								header = s.HtmlHeader;
								footer = s.HtmlFooter;
							}
						}
					}
				}

				// The page is read back with the encoding it was written in.
				String content = File.ReadAllText(n.Local, n.WriteEncoding);

				bool u;
				content = UpdateHyperlinks(nodeHT, content, doc.constants, unresolvedLinks, out u);

				// The header must come before the footer, since the copy below moves only forward
				// from endpoint.
				int headerStart = content.IndexOf(HEADER_OPEN);
				int headerEnd = content.IndexOf(HEADER_CLOSE);
				int footerStart = content.IndexOf(FOOTER_OPEN);
				int footerEnd = content.IndexOf(FOOTER_CLOSE);

				String nlocal = next == null ? "#" : next.Local;
				String plocal = prev == null ? "#" : prev.Local;

				header = Quarelix.Core.Utils.StringEx.Replace(header, "[next]", nlocal, StringComparison.InvariantCultureIgnoreCase);
				header = Quarelix.Core.Utils.StringEx.Replace(header, "[prev]", plocal, StringComparison.InvariantCultureIgnoreCase);
				footer = Quarelix.Core.Utils.StringEx.Replace(footer, "[next]", nlocal, StringComparison.InvariantCultureIgnoreCase);
				footer = Quarelix.Core.Utils.StringEx.Replace(footer, "[prev]", plocal, StringComparison.InvariantCultureIgnoreCase);

				StringBuilder sb = new StringBuilder();

				// Text between each open and close marker is replaced. Example: the header becomes
				// HEADER_OPEN, a newline, the new header and a newline, and copying resumes at
				// HEADER_CLOSE.
				int endpoint = 0;
				if (headerStart >= 0 && headerEnd >= 0) {
					sb.Append(content.Substring(0, headerStart + HEADER_OPEN.Length)).Append(Environment.NewLine);
					sb.Append(header).Append(Environment.NewLine);
					endpoint = headerEnd;
				}

				if (footerStart >= 0 && footerEnd >= 0) {
					sb.Append(content.Substring(endpoint, footerStart + FOOTER_OPEN.Length - endpoint)).Append(Environment.NewLine);
					sb.Append(footer).Append(Environment.NewLine);
					endpoint = footerEnd;
				}

				// Without any markers nothing is written. Otherwise the page is saved only if
				// links changed or the text differs.
				if (endpoint > 0) {
					sb.Append(content.Substring(endpoint));
					String c = sb.ToString();
					if (u || !c.Equals(content))
						File.WriteAllText(n.Local, c, n.WriteEncoding);
				}
			}
		}

		/// <summary>
		/// Returns the node after n in reading order: its first child, else the next sibling of n
		/// or of its nearest ancestor that has one. Example: with roots A (children A1, A2) and B,
		/// A gives A1, A1 gives A2, A2 gives B and B gives null. Unless LinkBlankHeaders is set,
		/// blank headings are skipped as targets.
		/// </summary>
		private static CHMNode GetNextNode(CHMNode n, Hashtable htParent, bool LinkBlankHeaders) {

			// A blank node, or a node with a blank ancestor, gets no next page.
			if (!LinkBlankHeaders) {
				// check for Header text
				if (n.Name.Length == 0)
					return null;

				CHMNode n_ = n;
				while (n_ != null) {
					if (n_.Name.Length == 0)
						return null;
					n_ = (CHMNode)htParent[n_];
				}
			}

			int i;

			// Only the first non-blank child is taken; later children are reached through its
			// siblings.
			for (i = 0; i < n.ChildNodes.Count; i++) {
				if (n.ChildNodes[i].Name.Length > 0 || LinkBlankHeaders) // skip blank headers
					return n.ChildNodes[i];
			}

			// Climbs one level each time no later sibling is found. At the top the roots list
			// under "" is used.
			while (n != null) {
				CHMNode parent = (CHMNode) htParent[n];

				List<CHMNode> neighbors = null;
				if (parent == null)
					neighbors = (List<CHMNode>)htParent[""];
				else
					neighbors = parent.ChildNodes;

				for (i = 0; i < neighbors.Count; i++) {
					if (n == neighbors[i])
						break;
				}

				CHMNode next = null;
				i++;
				for (; i < neighbors.Count; i++) {
					if (LinkBlankHeaders || neighbors[i].Name.Length > 0) { // skip blank headers
						next = neighbors[i];
						break;
					}
				}

				if (next == null)
					n = parent;
				else
					return next;
			}

			return null;
		}

		/// <summary>
		/// Each character other than an ASCII letter, digit or underscore becomes '_' before
		/// StringEx.Clean. Example: "Getting-Started" becomes "Getting_Started"; non-ASCII letters
		/// also become '_'.
		/// </summary>
		private static String CleanVariableName(String name) {
			StringBuilder sb = new StringBuilder();
			foreach (char x in name) {
				char c = (char)x;
				if ((c >= 'a' && c <= 'z') ||
					(c >= 'A' && c <= 'Z') ||
					(c >= '0' && c <= '9') ||
					c == '_')
					sb.Append(c);
				else
					sb.Append('_');
			}
			name = Quarelix.Core.Utils.StringEx.Clean(sb.ToString(), "_", '_');
			return name;
		}

		/// <summary>
		/// The name comes from the page name without extension, and an anchor adds "_" and the
		/// cleaned anchor. Example: Intro.html with href #Step 1 gives url Intro.html#Step 1 and,
		/// before StringEx.Clean, the name Intro_Step_1.
		/// </summary>
		private static Constant CSharpConstant(String fn, String href) {
			fn = Path.GetFileName(fn);
			String name = CleanVariableName(Path.GetFileNameWithoutExtension(fn));
			if (string.IsNullOrEmpty(href))
				return new Constant { name = name, url = fn };

			String newName = "_" + CleanVariableName(href).TrimStart('_');
			return new Constant { name = name + newName, url = fn + "#" + href.TrimStart('#') };
		}

		/// <summary>
		/// Collects names of tags where only whitespace lies between "&lt;a" and "name=", so name
		/// must be the first attribute. Example: &lt;a name="setup"&gt; gives setup.
		/// </summary>
		private static List<String> ExtractAnchorNames(string s) {
			List<String> al = new List<string>();
			int i = 0;
			while ((i = s.IndexOf("<a", i, StringComparison.InvariantCultureIgnoreCase)) >= 0) {
				// When no "name=" follows at all, the scan ends.
				int x = s.IndexOf("name=", i, StringComparison.InvariantCultureIgnoreCase);
				if (x == -1) {
					break;
				}
				bool ok = true;
				for (int j = i + 2; j < x; j++) {
					char c = s[j];
					if (!char.IsWhiteSpace(c)) {
						ok = false;
						break;
					}
				}

				if (ok) {
					// The value runs to the next '>' with surrounding double quotes removed, and
					// the scan continues from there.
					int y = s.IndexOf(">", x + 7, StringComparison.InvariantCultureIgnoreCase);
					String anchorName = s.Substring(x + 5, y - (x + 5));
					anchorName = anchorName.Trim('"');
					if (anchorName.Length > 0)
						al.Add(anchorName);
					i = y;
				}
				else {
					i++;
				}
			}

			return al;
		}

		/// <summary>
		/// Replaces {...} index markers in content and returns their entries. The words IndexingOff
		/// and IndexingOn are removed from the text and switch marking on or off; indexingOn
		/// carries over to the next page. Doubled words act as an escape: IndexingOffIndexingOff is
		/// left in the page as the literal word IndexingOff without switching.
		/// </summary>
		private static List<CHMIndexEntry> GetIndexEntries(string filename, StringComparison sc, Settings settings, ref string content, ref bool indexingOn, List<String> warningMessages) {

			List<CHMIndexEntry> entries = new List<CHMIndexEntry>();

			// Placeholders hide the doubled words from the scan and are turned back into single
			// words at the end.
			content = Quarelix.Core.Utils.StringEx.Replace(content, "IndexingOffIndexingOff", "~IOFFx2!", sc);
			content = Quarelix.Core.Utils.StringEx.Replace(content, "IndexingOnIndexingOn", "~IONx2!", sc);

			StringBuilder sb = new StringBuilder();

			int startIndex = 0;
			while (true) {
				int i = content.IndexOf('{', startIndex);
				int j = content.IndexOf("IndexingOff", startIndex, sc);
				int k = content.IndexOf("IndexingOn", startIndex, sc);

				int m = i < 0 ? int.MaxValue : i;
				int n = j < 0 ? int.MaxValue : j;
				int o = k < 0 ? int.MaxValue : k;

				// Whichever of '{', IndexingOff and IndexingOn comes first is handled. Positions
				// cannot tie, except when none is found, which ends the loop.
				if (m < n && m < o) {
					int l = content.IndexOf('}', i + 1);
					if (l > 0) {
						String s = content.Substring(i, l - i + 1);

						CHMIndexEntry indexEntry = ToIndexEntry(s);
						String[] keywords = CHMIndexEntry.Split(indexEntry.Keywords, settings.KeywordsDelim.ToCharArray());
						// An entry is taken when marking is on or when it has keywords. Its marker
						// is replaced by UncleanName, the name plus any markup. An entry with no
						// name leaves nothing in its place. Otherwise the braces stay in the text.
						if (indexingOn || keywords.Length > 0) {
							if (indexEntry.DisplayName == null && warningMessages != null && keywords.Length == 0)
								warningMessages.Add("Index text not formatted correctly: " + s);
							sb.Append(content.Substring(startIndex, m - startIndex));
							sb.Append(indexEntry.UncleanName);
							indexEntry.Local = filename;
							entries.Add(indexEntry);
						}
						else {
							sb.Append(content.Substring(startIndex, l - startIndex + 1));
						}
						startIndex = l + 1;
					}
					else {
						break;
					}
				}
				else if (n < m && n < o) {
					// 11 and 10 are the lengths of IndexingOff and IndexingOn, so the switch word
					// itself is removed.
					indexingOn = false;
					sb.Append(content.Substring(startIndex, n - startIndex));
					startIndex = n + 11;
				}
				else if (o < m && o < n) {
					indexingOn = true;
					sb.Append(content.Substring(startIndex, o - startIndex));
					startIndex = o + 10;
				}
				else {
					break;
				}
			} // end while

			sb.Append(content.Substring(startIndex));

			content = sb.ToString();
			content = Quarelix.Core.Utils.StringEx.Replace(content, "~IOFFx2!", "IndexingOff", sc);
			content = Quarelix.Core.Utils.StringEx.Replace(content, "~IONx2!", "IndexingOn", sc);

			return entries;
		}

		/// <summary>
		/// Parses one index marker. Without '=' outside tags, the whole text, with newlines turned
		/// into spaces, is the Name. Otherwise the text has the form: name key="value"
		/// key2="value2". Example: {Setup Keywords="install;setup"} gives Name Setup and the key
		/// Keywords with value install;setup.
		/// </summary>
		public static CHMIndexEntry ToIndexEntry(string s) {

			CHMIndexEntry ie = new CHMIndexEntry();

			s = s.Replace("&quot;", "\"");
			s = s.Trim(new char[] { '{', '}' }).Trim();

			String indexName = CleanIndexName(s);

			StringBuilder tags = new StringBuilder();

			// Markup is cleaned away first so an '=' inside a tag does not switch to key/value
			// parsing.
			if (indexName.IndexOf('=') < 0) {
				ie.Name = Quarelix.Core.Utils.StringEx.Clean(s.Trim().Replace("\r\n", " ").Replace("\n", " "), " ", new char[0]);
			}
			else {

				StringBuilder sb2 = new StringBuilder();

				StringBuilder content = new StringBuilder();
				int openTags = 0;
				Hashtable tokens = ie.tokens;
				bool inquote = false;

				// One extra pass with a virtual quote at i == s.Length stores whatever key and
				// value are pending, so an unclosed last value still counts.
				for (int i = 0; i <= s.Length; i++) {
					char c = i < s.Length ? s[i] : '"';
					if (char.IsWhiteSpace(c))
						c = ' ';

					if (c == '<')
						openTags++;
					else if (c == '>')
						openTags--;

					if (c == '"') {
						inquote = !inquote;
						if (!inquote || i == s.Length) {
							String key = content.ToString();
							String value = sb2.ToString();
							// Before the first pair, the words before the last space of the key
							// text form the Name, and the last word is the key.
							if (tokens.Count == 0) {
								int t = key.Trim().LastIndexOf(' ');
								if (t >= 0) {
									ie.Name = key.Substring(0, t).Trim();
									key = key.Substring(t + 1);
								}
							}
							tags.Append(Tags(key));
							tags.Append(Tags(value));
							tokens[CleanIndexName(key.Trim())] = Quarelix.Core.Utils.StringEx.UnescapeHtml(CleanIndexName(Quarelix.Core.Utils.StringEx.Clean(value, " ", new char[0])));
							content.Length = 0;
							sb2.Length = 0;
						}
					}
					else {
						if (inquote)
							sb2.Append(c);
						else if (c == '=' && openTags == 0) {
						}
						else
							content.Append(c);
					}
				}
			}

			// Markup from keys and values is kept in UncleanName, which goes back into the page,
			// while Name becomes plain text.
			if (ie.Name != null) {
				ie.UncleanName = ie.Name + tags;
				ie.Name = CleanIndexName(ie.Name);
			}

			return ie;
		}

		/// <summary>
		/// Drops markup and the brackets, then unescapes entities and applies StringEx.Clean.
		/// Example: "&lt;b&gt;Setup&lt;/b&gt; &amp;amp; Run" becomes "Setup &amp; Run" before
		/// Clean.
		/// </summary>
		private static String CleanIndexName(String name) {

			StringBuilder sb = new StringBuilder();

			int openTags = 0;

			for (int i = 0; i < name.Length; i++) {
				char c = name[i];

				if (c == '<')
					openTags++;
				else if (c == '>')
					openTags--;
				else {
					if (openTags == 0)
						sb.Append(c);
				}
			}

			return Quarelix.Core.Utils.StringEx.UnescapeHtml(Quarelix.Core.Utils.StringEx.Clean(sb.ToString(), " ", new char[0]));
		}

		/// <summary>
		/// Keeps only the markup. Example: "&lt;b&gt;Setup&lt;/b&gt;" gives "&lt;b&gt;&lt;/b&gt;".
		/// </summary>
		private static String Tags(String name) {

			StringBuilder sb = new StringBuilder();

			int openTags = 0;

			for (int i = 0; i < name.Length; i++) {
				char c = name[i];

				if (c == '<')
					openTags++;
				else if (c == '>')
					openTags--;

				if (c == '<' || c == '>' || openTags != 0)
					sb.Append(c);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Example: try 1 gives x.html, and try 3 gives x-3.html.
		/// </summary>
		private static String GetFilename(String x, int k) {
			if (k <= 1)
				return x + ".html";
			return x + "-" + k + ".html";
		}

		/// <summary>
		/// Reads the last "[chm" followed by whitespace, ignoring case, as name="value" pairs with
		/// case-insensitive keys. Example: Intro [CHM InvariantName="intro" ImageNumber="3"]
		/// returns both pairs and leaves htext as "Intro". Without a closing ']' the pairs read so
		/// far are returned and htext is not changed.
		/// </summary>
		private static Hashtable GetCHMTokens(ref String htext, out bool clean) {
			StringComparison sc = StringComparison.InvariantCultureIgnoreCase;
			clean = true;

			Hashtable htCHM = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

			// A "[chm" that is not followed by whitespace is not a tag, and clean stays true.
			int index = htext.LastIndexOf("[chm", sc);
			if (index < 0)
				return htCHM;
			if (index + 4 >= htext.Length || !char.IsWhiteSpace(htext[index + 4]))
				return htCHM;

			clean = false;
			bool inquote = false;
			StringBuilder name = new StringBuilder(), value = new StringBuilder();
			char quotChar = (char)0;

			// some versions of word produce   &quot; instead of "
			String ht1 = Quarelix.Core.Utils.StringEx.Replace(htext, "&quot;", quotChar.ToString(), sc);

			// In ht1, each &quot; is a NUL placeholder that the parser treats as a quote. The
			// placeholder is turned back into &quot; after the tag is cut out.
			int index1 = ht1.LastIndexOf("[chm", sc);
			int index2 = -1;

			// index1 + 5 skips "[chm" and its whitespace character.
			for (int i = index1 + 5; i < ht1.Length; i++) {
				char c = ht1[i];
				if (c == '"' || c == quotChar) {
					inquote = !inquote;
					if (!inquote) {
						String nameString = name.ToString().Trim();
						if (nameString.Length > 0)
							htCHM[nameString] = value.ToString().Trim();
						name.Length = 0;
						value.Length = 0;
					}
				}
				else {
					if (inquote)
						value.Append(c);
					else {
						// A ']' outside quotes ends the tag; inside quotes it is part of a value.
						if (c == ']') {
							index2 = i;
							break;
						}
						if (!char.IsWhiteSpace(c) && c != '=')
							name.Append(c);
					}
				}
			}

			// The text before the tag is trimmed and joined to the text after ']'.
			if (index2 >= 0) {
				clean = true;

				ht1 = ht1.Substring(0, index1).Trim() + ht1.Substring(index2 + 1);
				htext = Quarelix.Core.Utils.StringEx.Replace(ht1, quotChar.ToString(), "&quot;", sc);
			}

			return htCHM;
		}

		/// <summary>
		/// Visible heading text: markup removed, entities unescaped, newlines turned into spaces,
		/// cut at any [chm tag, and en dashes made into hyphens. Example: &lt;h1&gt;&lt;a
		/// name="s"&gt;&lt;/a&gt;Setup [CHM InvariantName="x"]&lt;/h1&gt; gives Setup.
		/// </summary>
		private static String InnerName(String html) {
			int openTags = 0;
			StringBuilder content = new StringBuilder();
			for (int i = 0; i < html.Length; i++) {
				char c = html[i];
				if (c == '<')
					openTags++;
				else if (c == '>')
					openTags--;
				else if (openTags == 0) {
					content.Append(c);
				}
			}

			String name = Quarelix.Core.Utils.StringEx.UnescapeHtml(content.ToString());
			name = name.Replace("\r\n", " ").Replace("\n", " ").Trim();
			int f = name.IndexOf("[chm", StringComparison.InvariantCultureIgnoreCase);
			if (f >= 0)
				name = name.Substring(0, f).Trim();

			name = Quarelix.Core.Utils.StringEx.Clean(name, " ", new char[0]).Trim();
			name = name.Replace("–", "-");
			return name;
		}

		/// <summary>
		/// Returns the earliest position of any heading open tag from startIndex, or -1 when none
		/// is left. htag receives the tag string that matched, as listed in harr.
		/// </summary>
		private static int HTag(string s, int startIndex, StringComparison sc, string[] harr, out String htag) {
			htag = null;
			int lowest = int.MaxValue;
			foreach (String b in harr) {
				int i = s.IndexOf(b, startIndex, sc);
				if (i != -1 && i < lowest) {
					lowest = i;
					htag = b;
				}
			}

			return lowest == int.MaxValue ? -1 : lowest;
		}

		/// <summary>
		/// Example: "&lt;h3" gives 3.
		/// </summary>
		private static int Level(String htag) {
			return int.Parse(htag.Substring(2, htag.Length - 2));
		}

		/// <summary>
		/// Finds the close tag at the same index as htag, ignoring case, so "&lt;H2" gives
		/// "&lt;/h2&gt;".
		/// </summary>
		private static String HCTag(String htag, String[] harr, String[] hcarr) {
			for (int i = 0; i < harr.Length; i++) {
				if (string.Compare(harr[i], htag, true) == 0)
					return hcarr[i];
			}

			return null;
		}

		/// <summary>
		/// Pre-order list of every node, parents before children.
		/// </summary>
		public List<CHMNode> GetAllNodes() {
			List<CHMNode> list = new List<CHMNode>();
			GetNodes(list, Nodes);
			return list;
		}

		private static void GetNodes(List<CHMNode> list, List<CHMNode> list2) {
			foreach (CHMNode n in list2) {
				list.Add(n);
				GetNodes(list, n.ChildNodes);
			}
		}

		/// <summary>
		/// Replaces each numeric font-size whose ':' comes before the next ';' or '"' with a CSS
		/// size keyword, after removing pt and px. Example: font-size:11.0pt; becomes
		/// font-size:medium;. Values that are not plain numbers stay as they are.
		/// </summary>
		private static String ReplaceFontSizes(String s) {
			int startIndex = 0;
			int i;
			StringBuilder sb = new StringBuilder();
			while ((i = s.IndexOf("font-size", startIndex, StringComparison.InvariantCultureIgnoreCase)) >= 0) {
				int j = s.IndexOf(";", i);
				int k = s.IndexOf("\"", i);
				int l = s.IndexOf(":", i);
				if (j == -1 && k == -1) {
					break;
				}

				int x = 0;
				if (j == -1)
					x = k;
				else if (k == -1)
					x = j;
				else
					x = Math.Min(j, k);

				// A font-size with no value ending, or no ':' before it, stops the scan; the rest
				// is copied unchanged.
				if (l == -1 || l > x) {
					break;
				}

				String z = s.Substring(l + 1, x - (l + 1));

				z = z.Replace("pt", "").Replace("px", "");

				// parsed as float to accept values such as "12.0" and "0.75"
				float y = 0;
				if (float.TryParse(z, NumberStyles.Any, CultureInfo.InvariantCulture, out y)) {
					sb.Append(s.Substring(startIndex, l + 1 - startIndex));
					// Thresholds: up to 5 xx-small, 6 x-small, 10 small, 12 medium, 14 large, 16
					// x-large, anything above xx-large.
					if (y <= 5)
						sb.Append("xx-small");
					else if (y <= 6)
						sb.Append("x-small");
					else if (y <= 10)
						sb.Append("small");
					else if (y <= 12)
						sb.Append("medium");
					else if (y <= 14)
						sb.Append("large");
					else if (y <= 16)
						sb.Append("x-large");
					else
						sb.Append("xx-large");
					startIndex = x;
				}
				else {
					// The scan moves one character past "font-size" so the same occurrence is not
					// found again.
					sb.Append(s.Substring(startIndex, i + 1 - startIndex));
					startIndex = i + 1;
					continue;
				}
			}
			sb.Append(s.Substring(startIndex));
			return sb.ToString();
		}
	}
}
