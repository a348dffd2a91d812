/*
 * A context menu for text boxes in which each item shows a glyph. FontEx.CreateFont receives
 * parallel arrays of font names, sizes and glyph strings and returns one font and glyph text
 * through out parameters. The constructor adds the fixed items in display order. AllowFind adds or
 * removes Find, and SetOpenItemsVisible inserts Open File, Open Folder and their separator at the
 * top. The owning box uses the public item fields to set states and to tell which item was
 * clicked.
 */
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using Quarelix.Core.Utils;

namespace Quarelix.Core.UI
{
	public class TextContextMenuStrip : ContextMenuStrip
	{
		/// <summary>
		/// Built in the constructor but not added to Items; only SetOpenItemsVisible puts them in
		/// the menu.
		/// </summary>
		public ToolStripMenuItem miOpenFile = null;
		public ToolStripMenuItem miOpenFolder = null;

		public ToolStripSeparator miSeparator0 = new ToolStripSeparator();

		public ToolStripMenuItem miUndo = null;
		public ToolStripMenuItem miRedo = null;

		public ToolStripSeparator miSeparator1 = new ToolStripSeparator();

		public ToolStripMenuItem miCut = null;
		public ToolStripMenuItem miCopy = null;
		public ToolStripMenuItem miPaste = null;
		public ToolStripMenuItem miDelete = null;

		public ToolStripSeparator miSeparator2 = new ToolStripSeparator();

		public ToolStripMenuItem miSelectAll = null;

		/// <summary>
		/// "&amp;&amp;" shows a literal ampersand instead of marking a mnemonic; this item gets no
		/// glyph or shortcut.
		/// </summary>
		public ToolStripMenuItem miSelectAllAndCopy = new ToolStripMenuItem {
			Text = "Select All && Copy"
		};

		public ToolStripMenuItem miWordWrap = null;

		public ToolStripMenuItem miFind = null;

		private bool allowFind = true;

		public TextContextMenuStrip()
		{
			this.Renderer = new MenuRenderer();

			// Entry i of a name array pairs with entry i of the matching glyph and size arrays
			// passed to Create.
			string[] fontNames_cut = new string[] { "Segoe UI Symbol", "Wingdings" };
			string[] fontNames_copy = new string[] { "Segoe UI Symbol", "Wingdings 2" };
			string[] fontNames_paste = new string[] { "Segoe UI Symbol", "Wingdings 3" };

			float fontSize_symbol = 12;
			float[] fontSize_undoRedo = new float[] { fontSize_symbol, 14 };
			float[] fontSize_cut = new float[] { fontSize_symbol, 12 };
			float[] fontSize_paste = new float[] { fontSize_symbol, 18 };
			float[] fontSize_wordWrap = new float[] { fontSize_symbol, 12 };

			Font font;
			string imageText;

			// Each font candidate comes with its own size and glyph, all at the same index.
			FontEx.CreateFont(new string[] { "Segoe UI Symbol", "Arial Unicode MS", "Wingdings" }, new float[] { 12, 12, 14 }, null,
			              new string[] { "\uE104", "✏", "\uF021" }, out font, out imageText);		// "open file" image
			this.miOpenFile = new ToolStripMenuItem2("Open File", imageText, font);

			FontEx.CreateFont(new string[] { "Segoe UI Symbol", "Wingdings", System.Drawing.SystemFonts.MessageBoxFont.Name }, new float[] { 12, 11, 11 }, null,
			              new string[] { "📂", "1", "[...]" }, out font, out imageText);			// "open folder" image
			this.miOpenFolder = new ToolStripMenuItem2("Open Folder", imageText, font);

			this.miUndo = Create("&Undo", Keys.Control | Keys.Z, fontNames_paste, new string[] { "\uE10E", "\u00cb" }, fontSize_undoRedo);
			this.miRedo = Create("&Redo", Keys.Control | Keys.Y, fontNames_paste, new string[] { "\uE10D", "\u00cc" }, fontSize_undoRedo);

			this.miCut = Create("Cu&t", Keys.Control | Keys.X, fontNames_cut, new string[] { "\uE16B", "\"" }, fontSize_cut);
			this.miCopy = Create("&Copy", Keys.Control | Keys.C, fontNames_cut, new string[] { "\uE16F", "4" }, fontSize_undoRedo);
			this.miPaste = Create("&Paste", Keys.Control | Keys.V, fontNames_copy, new string[] { "\uE16D", "2" }, fontSize_paste);
			this.miDelete = Create("&Delete", Keys.Delete, fontNames_copy, new string[] { "\uE106", "\u00cf" }, fontSize_paste, System.Drawing.Color.Firebrick);
			this.miDelete.ShortcutKeyDisplayString = "Del";

			this.miSelectAll = Create("Select &All", Keys.Control | Keys.A, fontNames_cut, new string[] { "⬚" }, new float[] { 16 });
			this.miWordWrap = Create("Word &Wrap", Keys.Control | Keys.W, fontNames_paste, new string[] { "↩", "\u00c9" }, fontSize_wordWrap);
			this.miWordWrap.CheckOnClick = true;

			this.miFind = Create("&Find", Keys.Control | Keys.F, new string[] { "Segoe UI Symbol" }, new string[] { "🔍" }, fontSize_undoRedo);

			this.Items.Add(miUndo);
			this.Items.Add(miRedo);
			this.Items.Add(miSeparator1);

			this.Items.Add(miCut);
			this.Items.Add(miCopy);
			this.Items.Add(miPaste);
			this.Items.Add(miDelete);
			this.Items.Add(miSeparator2);

			this.Items.Add(miSelectAll);
			this.Items.Add(miSelectAllAndCopy);
			this.Items.Add(miWordWrap);

			// allowFind starts true, so Find is always added here; later changes go through the
			// AllowFind setter.
			if (this.AllowFind)
				this.Items.Add(miFind);
		}

		public bool AllowFind {
			get {
				return allowFind;
			}
			set {
				// Returning early on an unchanged value stops Find from being added twice or
				// removed when absent; re-adding appends it at the end.
				if (allowFind == value)
					return;
				this.allowFind = value;
				if (allowFind) {
					this.Items.Add(miFind);
				} else {
					this.Items.Remove(miFind);
				}
			}
		}

		/// <summary>
		/// Removing all three first keeps repeated calls from stacking duplicates. Each insert goes
		/// to index 0, so (true, true) ends as Open File, Open Folder, separator, Undo. With both
		/// false the top section disappears.
		/// </summary>
		public void SetOpenItemsVisible(bool openFile, bool openFolder)
		{
			this.Items.Remove(miOpenFile);
			this.Items.Remove(miOpenFolder);
			this.Items.Remove(miSeparator0);
			if (openFile || openFolder) {
				this.Items.Insert(0, miSeparator0);
				if (openFolder)
					this.Items.Insert(0, miOpenFolder);
				if (openFile)
					this.Items.Insert(0, miOpenFile);
			}
		}


		/// <summary>
		/// These four items can be outside Items when the strip is disposed, so they are disposed
		/// explicitly and their fields reassigned.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing) {
				miOpenFile = IDisposableEx.Dispose(miOpenFile);
				miOpenFolder = IDisposableEx.Dispose(miOpenFolder);
				miSeparator0 = IDisposableEx.Dispose(miSeparator0);
				miFind = IDisposableEx.Dispose(miFind);
			}
		}

		/// <summary>
		/// Resolves the glyph font and text with no style overrides, then builds the item with its
		/// optional glyph color and shortcut keys.
		/// </summary>
		static ToolStripMenuItem2 Create(string text, Keys shortcutKeys, string[] imageFontNames, string[] imageTexts, float[] imageFontSizes, Color? imageColor = default(Color?))
		{
			Font font;
			string imageText;
			FontEx.CreateFont(imageFontNames, imageFontSizes, new FontStyle[0], imageTexts, out font, out imageText);
			return new ToolStripMenuItem2(text, imageText, font, imageColor) {
				ShortcutKeys = shortcutKeys
			};
		}
	}
}
