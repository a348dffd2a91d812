/*
 * Wraps one open Word document: saving, closing, text encoding and a lazily created MailMerge
 * wrapper, each routed through the owning Word's late-bound calls. Close disposes the mail merge
 * wrapper, asks Word to close the document, removes this wrapper from the Documents list, then
 * releases and nulls the COM reference. After that IsDisposed is true, and SaveAs or Close throw
 * ObjectDisposedException. SaveAs tries the SaveAs2 method first and falls back to SaveAs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Quarelix.Core.IO;

namespace Quarelix.Core.Interop.Word
{
	public class WordDocument : IDisposable
	{
		/// <summary>
		/// Internal so WordDocuments can match an Item result against the wrappers it already
		/// tracks.
		/// </summary>
		internal object obj;
		private Word wd;
		private MailMerge mailMerge;
		private string filename;

		internal WordDocument(object obj, Word wd)
		{
			this.obj = obj;
			this.wd = wd;
		}
		/*
			wrap this com property:
			Document.MailMerge
		*/
		
		public MailMerge MailMerge
		{ 
			get
			{
				// A disposed wrapper is replaced by a new one around a freshly fetched MailMerge
				// object.
				if (mailMerge == null || mailMerge.IsDisposed)
					mailMerge = new MailMerge(wd.Get(obj, "MailMerge"), wd);
				return mailMerge;
			}
		}
		/*
			wrap this com property:
			Document.TextEncoding
		*/
		
		public MsoEncoding TextEncoding
		{ 
			get
			{
				return wd.Get<MsoEncoding>(obj, "TextEncoding");
			}
			set
			{
				wd.Set(obj, "TextEncoding", value);
			}
		}
		
		public string Filename
		{
			get
			{
				return this.filename;
			}
			set
			{
				this.filename = value;
			}
		}

		public void Save()
		{
			SaveAs(Filename);
		}

		public void SaveAs(string filename = null,
			WdSaveFormat? FileFormat = null, 
			bool? LockComments = null,
			string Password = null,
			bool? AddToRecentFiles = null,
			string WritePassword = null,
			bool? ReadOnlyRecommended = null,
			bool? EmbedTrueTypeFonts = null,
			bool? SaveNativePictureFormat = null,
			bool? SaveFormsData = null,
			bool? SaveAsAOCELetter = null,
			MsoEncoding? Encoding = null,
			bool? InsertLineBreaks = null,
			bool? AllowSubstitutions = null,
			WdLineEndingType? LineEnding = null,
			bool? AddBiDiMarks = null,
			WdCompatibilityMode? CompatibilityMode = null
		)
		{
			if (obj == null)
				throw new ObjectDisposedException("Document");
			// The stored name is overwritten even with null, so a later Save also passes no name.
			this.Filename = filename;
			object none = null;
			List<object> vals = new List<object>();
			// An unset option becomes null, which Call turns into an omitted argument, and enums
			// are sent as ints. The order must match Word's positional parameters, with
			// CompatibilityMode last.
			vals.AddRange(new object[] { 
				string.IsNullOrEmpty(filename) ? none : filename, 
				FileFormat == null ? none : (int)FileFormat.Value,
				LockComments == null ? none : (bool)LockComments.Value, 
				string.IsNullOrEmpty(Password) ? none : Password, 
				AddToRecentFiles == null ? none : (bool)AddToRecentFiles.Value, 
				string.IsNullOrEmpty(WritePassword) ? none : WritePassword, 
				ReadOnlyRecommended == null ? none : (bool)ReadOnlyRecommended.Value, 
				EmbedTrueTypeFonts == null ? none : (bool)EmbedTrueTypeFonts.Value, 
				SaveNativePictureFormat == null ? none : (bool)SaveNativePictureFormat.Value, 
				SaveFormsData == null ? none : (bool)SaveFormsData.Value, 
				SaveAsAOCELetter == null ? none : (bool)SaveAsAOCELetter.Value, 
				Encoding == null ? none : (int)Encoding.Value, 
				InsertLineBreaks == null ? none : (bool)InsertLineBreaks.Value, 
				AllowSubstitutions == null ? none : (bool)AllowSubstitutions.Value, 
				LineEnding == null ? none : (int)LineEnding.Value,
				AddBiDiMarks == null ? none : (bool)AddBiDiMarks.Value,
				CompatibilityMode == null ? none : (int)CompatibilityMode.Value,
			});

			Exception err;
			try
			{
				wd.Call(obj, "SaveAs2", vals.ToArray());
				return;
			}
			catch
			{
			}
			//falls through to backup try here
			try
			{
				// Any SaveAs2 failure leads here. Dropping the last entry, CompatibilityMode,
				// leaves the argument list that SaveAs takes.
				vals.RemoveAt(vals.Count - 1);
				wd.Call(obj, "SaveAs", vals.ToArray());
				return;
			}
			catch (Exception ex)
			{
				err = ex;
			}
			//if the call fails, provide a detailed message like this
			if (err is System.Reflection.TargetInvocationException)
				err = err.InnerException;
			string msg = "An error occurred trying to save the word document:\n"
				+ "Microsoft Word Build: " + wd.Build + " " + BuildToCM(wd.Build)
				+ "\nFilename: " + filename;
			if (FileFormat != null) 
				msg += "\nFileFormat: " + FileFormat;
			msg += "\nError Message: " + err.Message;
			throw new ArgumentException(msg, err);
		}
		private static WdCompatibilityMode BuildToCM(string build)
		{
			// Modes are tried in the order Enum.GetValues returns them. The first whose number is
			// a prefix of the build string wins, and if none matches the result is wdCurrent.
			foreach (WdCompatibilityMode mode in Enum.GetValues(typeof(WdCompatibilityMode)))
			{
				string pat = "" + (int) mode;
				if (build.StartsWith(pat))
					return mode;
			}
			return WdCompatibilityMode.wdCurrent;
		}

		public void Close(bool? SaveChanges, WdOriginalFormat? OriginalFormat = null, bool? RouteDocument = null)
		{
			// Null stays null so Word uses its default. True and false map to saving and not
			// saving.
			WdSaveOptions? options = null;
			if (SaveChanges != null)
			{
				if (SaveChanges.Value)
					options = WdSaveOptions.wdSaveChanges;
				else
					options = WdSaveOptions.wdDoNotSaveChanges;
			}
			Close(options, OriginalFormat, RouteDocument);
		}
		/*
			wrap this com call:
			Document.Close({"SaveChanges", "OriginalFormat", "RouteDocument"})
		 */
		public void Close(WdSaveOptions? SaveChanges = null, WdOriginalFormat? OriginalFormat = null, bool? RouteDocument = null)
		{
			if (obj == null)
				throw new ObjectDisposedException("Document");
			if (mailMerge != null)
			{
				mailMerge.Dispose();
				mailMerge = null;
			}
			wd.Call(obj, "Close", SaveChanges, OriginalFormat, RouteDocument);
			// Leaving the tracked list here keeps CloseAll from closing this document twice.
			wd.Documents.documents.Remove(this);
			if (Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj); // a stand-in is no COM object
			obj = null;
		}

		public void Dispose()
		{
			if (obj != null)
			{
				// Only an open document is closed, and it gets Word's default save option.
				Close();
			}
		}
		public bool IsDisposed
		{
			get
			{
				return obj == null;
			}
		}
	}
}
