/*
 * Describes one help window and renders it as a [WINDOWS] entry of an .hhp file, "name="title","
 * followed by the rest of the fields in a fixed order. Empty or zero values become empty fields
 * between commas. Page paths that exist on disk shrink to their file names. CreateDefaultWindow
 * sets only the home file, title and name, and leaves the TOC and index files null, which get()
 * writes as empty fields.
 */
using System.IO;
using System.Text;

namespace Quarelix.NüHelp.CHM
{
	public class CHMWindow
	{
		public string Name = "main";
		public string TitleBarText = "";
		public int ButtonBar = 0x10304C;
		public int WinProp = 0x73520;
		public string Jump1ButtonURL = "";
		public string Jump1ButtonText = "";
		public string Jump2ButtonURL = "";
		public string Jump2ButtonText = "";
		public RECT WindowBounds = new RECT();
		public string TOCFile = "";
		public string IndexFile = "";
		public string DefaultFile = "";
		public string HomeFile = "";
		public int TOCWidth = 360;
		public int DefaultTab = 0;
		public int WindowStyles = 0;
		public int WindowExStyles = 0;
		public int ShowState = 1;
		public bool TOCInitiallyHidden = false;
		public int TabPosition = 0;
		public int NotifyID = 0;

		public CHMWindow() { }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Name).Append("=").Append("\"").Append(TitleBarText).Append("\"");
			sb.Append(",").Append(get(TOCFile));
			sb.Append(",").Append(get(IndexFile));
			sb.Append(",").Append(get(DefaultFile));
			sb.Append(",").Append(get(HomeFile));
			sb.Append(",").Append(get(Jump1ButtonURL));
			sb.Append(",").Append("\"" + Jump1ButtonText + "\"");
			sb.Append(",").Append(get(Jump2ButtonURL));
			sb.Append(",").Append("\"" + Jump2ButtonText + "\"");
			sb.Append(",").Append(hex(WinProp));
			// A width of 0 gives an empty field, unlike ShowState, DefaultTab, TabPosition and
			// NotifyID, which are always written as numbers.
			sb.Append(",").Append(TOCWidth == 0 ? "" : ("" + TOCWidth));
			sb.Append(",").Append(hex(ButtonBar));
			sb.Append(",").Append(this.ToString(WindowBounds));
			sb.Append(",").Append(WindowStyles == 0 ? "" : hex(WindowStyles));
			sb.Append(",").Append(WindowExStyles == 0 ? "" : hex(WindowExStyles));
			sb.Append(",").Append(ShowState);
			sb.Append(",").Append(TOCInitiallyHidden ? "1" : "");
			sb.Append(",").Append(DefaultTab);
			sb.Append(",").Append(TabPosition);
			sb.Append(",").Append(NotifyID);
			return sb.ToString();
		}

		/// <summary>
		/// An existing file is reduced to its quoted file name. Any other non-empty text, such as a
		/// URL, is quoted as given.
		/// </summary>
		static string get(string page)
		{
			if (string.IsNullOrEmpty(page))
				return "";
			else if (File.Exists(page))
				return "\"" + System.IO.Path.GetFileName(page) + "\"";
			else
				return "\"" + page + "\"";
		}

		/// <summary>
		/// Zero gives an empty field. Otherwise the value is written as lowercase hex with 0x, for
		/// example the default WinProp becomes "0x73520".
		/// </summary>
		public static string hex(int x)
		{
			return (x == 0 ? "" : "0x" + x.ToString("x"));
		}

		/// <summary>
		/// Turns width and height into right and bottom edges, so X 10, Y 20, Width 300, Height 200
		/// gives "[10,20,310,220]". An all-zero rectangle gives an empty field.
		/// </summary>
		private string ToString(RECT r)
		{
			if (r.X == 0 && r.Y == 0 && r.Width == 0 && r.Height == 0)
				return "";
			else
				return "[" + r.X + "," + r.Y + "," + (r.X + r.Width) + "," + (r.Y + r.Height) + "]";
		}

		public static CHMWindow CreateDefaultWindow(string homeFile, string windowTitle, string name)
		{
			return new CHMWindow()
			{
				HomeFile = homeFile,
				DefaultFile = "",
				IndexFile = null,
				TOCFile = null,
				TitleBarText = windowTitle,
				Name = name
			};
		}
	}

	/// <summary>
	/// Holds a position and size. CHMWindow turns it into edge coordinates when it writes the
	/// window.
	/// </summary>
	public class RECT
	{
		public int X, Y, Width, Height;
		public RECT() {}
	}
}
