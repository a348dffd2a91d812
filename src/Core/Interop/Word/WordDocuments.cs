/*
 * Wraps Word's Documents collection and keeps a list of the WordDocument wrappers handed out by
 * Open and the indexer. CloseAll walks that list, and each document removes itself from it when
 * closed. Dispose closes every tracked document without saving, then releases the collection's COM
 * reference. Documents created by Add are not wrapped or tracked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Quarelix.Core.Interop.Word
{
	public class WordDocuments : IDisposable
	{
		private Word wd = null;
		private object obj = null;
		internal List<WordDocument> documents = new List<WordDocument>();

		internal WordDocuments(object obj, Word wd)
		{
			this.obj = obj;
			this.wd = wd;
		}

		public void Add(string Template = null, bool? NewTemplate = null, WdNewDocumentType? DocumentType = null, bool? Visible = null)
		{
			// The COM object that Add returns is discarded; the new document can be reached
			// through the indexer.
			wd.Call(obj, "Add", Template, NewTemplate, DocumentType, Visible);
		}
		/*
			wrap this com call:
			Documents.Open({"filename", "ConfirmConversions", "ReadOnly", "AddToRecentFiles", "PasswordDocument", "PasswordTemplate", "Revert", "WritePasswordDocument", "WritePasswordTemplate", "Format", "Encoding", "Visible", "OpenAndRepair", "DocumentDirection", "NoEncodingDialog", "XMLTransform"})
		 */
		public WordDocument Open(string filename, bool? ConfirmConversions = null, bool? ReadOnly = null, bool? AddToRecentFiles = null, string PasswordDocument = null, string PasswordTemplate = null, bool? Revert = null, string WritePasswordDocument = null, string WritePasswordTemplate = null, WdOpenFormat? Format = null, MsoEncoding? Encoding = null, bool? Visible = null, bool? OpenAndRepair = null, WdDocumentDirection? DocumentDirection = null, bool? NoEncodingDialog = null, object XMLTransform = null)
		{
			if (obj == null)
				throw new ObjectDisposedException("Documents");
			object documentCom = wd.Call(obj, "Open", filename, ConfirmConversions, ReadOnly, AddToRecentFiles, PasswordDocument, PasswordTemplate, Revert, WritePasswordDocument, WritePasswordTemplate, Format, Encoding, Visible, OpenAndRepair, DocumentDirection, NoEncodingDialog, XMLTransform);
			WordDocument doc = new WordDocument(documentCom, wd);
			// The opened path is kept so that Save writes back to the same file.
			doc.Filename = filename;
			documents.Add(doc);
			return doc;
		}
		/*
			wrap this com property:
			Documents.Count
		*/
		
		public int Count
		{ 
			get
			{
				return wd.Get<int>(obj, "Count");
			}
		}
		/*
			wrap this com property:
			Documents.Item
		*/

		public WordDocument this[int Index]
		{
			get
			{
				// Word's collection counts from 1, so zero and negative indexes are rejected
				// before any COM call.
				if (Index <= 0)
					throw new ArgumentException("Documents index is base-1, invalid index: " + Index);
				object documentCom = wd.Get(obj, "Item", new object[] { Index });
				// A document that is already tracked keeps its wrapper, so CloseAll closes it
				// once; the extra reference to it is released.
				WordDocument doc = documents.Find(d => d.obj == documentCom);
				if (doc != null)
				{
					if (Marshal.IsComObject(documentCom)) Marshal.ReleaseComObject(documentCom);
					return doc;
				}
				doc = new WordDocument(documentCom, wd);
				documents.Add(doc);
				return doc;
			}
		}

		public void CloseAll(WdSaveOptions? SaveChanges = null, WdOriginalFormat? OriginalFormat = null, bool? RouteDocument = null)
		{
			// Walks backwards because each Close removes that document from this list, and a
			// forward walk would skip entries.
			for (int i = documents.Count - 1; i >= 0; i--)
			{
				WordDocument doc = documents[i];
				doc.Close(SaveChanges, OriginalFormat, RouteDocument);
			}
			documents.Clear();
		}
		public void Dispose()
		{
			// Documents are closed before the collection's own reference is released, and unsaved
			// changes are discarded.
			CloseAll(WdSaveOptions.wdDoNotSaveChanges);
			if (obj != null)
			{
				if (Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj); // a stand-in is no COM object
				obj = null;
			}
		}
	}
}
