using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Quarelix.Core.Interop.Word
{
	/// <summary>
	/// Owns the Word.Application instance; Quit or Dispose closes tracked documents first and then
	/// releases the application.
	/// </summary>
	public class Word : Interop, IDisposable
	{
		private object app = null;
		private WordDocuments docs = null;
		private string build = null;

		public Word()
		{
			Type wordType;
			try
			{
				wordType = Type.GetTypeFromProgID("Word.Application");
			}
			catch (NotImplementedException)
			{
				// Without COM activation (Mono), the class comes from the Word stand-in next to
				// the program.
				wordType = FromStandIn("Word.Application");
			}
			if (wordType == null)
				throw new ArgumentException("Word is not installed (Word.Application is not found)");
			app = Activator.CreateInstance(wordType);
		}

		/*
			wrap this com property:
			Word.Visible
		*/
		
		public bool Visible
		{ 
			get
			{
				return Get<bool>(app, "Visible");
			}
			set
			{
				Set(app, "Visible", value);
			}
		}
		/*
			wrap this com property:
			Word.Build
		*/
		
		public string Build
		{ 
			get
			{
				// The build string is read once and cached, so the save error message in
				// WordDocument can still print it.
				if (build == null)
					build = Get<string>(app, "Build");
				return build;
			}
		}
		
		public WordDocuments Documents
		{ 
			get
			{
				if (app == null)
					throw new ObjectDisposedException("Word.Application");
				// Locking makes sure only one WordDocuments wrapper is created, so every document
				// is tracked in the same list.
				lock (this)
				{
					if (docs == null)
					{
						object documentsCom = Get(app, "Documents");
						docs = new WordDocuments(documentsCom, this);
					}
				}
				return docs;
			}
		}
		/*
			wrap this com call:
			Word.Quit({"SaveChanges", "OriginalFormat", "RouteDocument"})
		 */
		public void Quit(bool? SaveChanges = null, WdOriginalFormat? OriginalFormat = null, bool? RouteDocument = null)
			/*
			typedef [helpcontext(0x000fc61d), helpstring("Specifies reasons for terminating (quitting) a module or exiting an application.")] 
			enum WdSaveOptions { 
				[helpstring("Prompts the user to save changes one at a time before quitting.")] wdPromptToSaveChanges = -2, 
				[helpstring("Does not save pending changes automatically before quitting.")] wdDoNotSaveChanges = 0, 
				[helpstring("Saves all pending changes automatically before quitting.")] wdSaveChanges = -1};
			 */
		{
			// Converts the bool to WdSaveOptions: true means wdSaveChanges (-1), false means
			// wdDoNotSaveChanges (0), and null leaves the choice to Word.
			WdSaveOptions? options;
			if (SaveChanges == null)
				options = null;
			else if (SaveChanges.Value)
				options = WdSaveOptions.wdSaveChanges;
			else
				options = WdSaveOptions.wdDoNotSaveChanges;
			Quit(options, OriginalFormat, RouteDocument);
		}
		public void Quit(WdSaveOptions? SaveChanges = null, WdOriginalFormat? OriginalFormat = null, bool? RouteDocument = null)
		{
			// Documents are closed before Quit, because closing them needs the application to
			// still be alive.
			if (docs != null)
			{
				docs.CloseAll(SaveChanges, OriginalFormat, RouteDocument);
				docs.Dispose();
				docs = null;
			}
			if (app != null)
			{
				Call(app, "Quit", SaveChanges, OriginalFormat, RouteDocument);
				if (Marshal.IsComObject(app)) Marshal.ReleaseComObject(app); // a stand-in is no COM object
				app = null;
			}
		}

		/// <summary>
		/// The class of WordStandIn.dll, beside the program, that carries the ProgId; null when
		/// there is none.
		/// </summary>
		private static Type FromStandIn(string progId)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordStandIn.dll");
			if (!File.Exists(path))
				return null;
			return Assembly.LoadFrom(path).GetTypes().FirstOrDefault(t =>
				t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(a => a.Value == progId));
		}

		public void Dispose()
		{
			// Disposing always discards unsaved changes.
			Quit(WdSaveOptions.wdDoNotSaveChanges);
		}
	}
}
