/*
 * Wraps a document's MailMerge automation object, routing data-source opening, execution and the
 * Destination property through the owning Word's late-bound Get, Set and Call. This wrapper owns
 * the COM reference: Dispose releases it and nulls it, and IsDisposed then reports true, so
 * WordDocument builds a fresh wrapper the next time it is asked.
 */
using System;
using Quarelix.Core.IO;
using System.Runtime.InteropServices;

namespace Quarelix.Core.Interop.Word
{
	public class MailMerge : IDisposable
	{
		private Word wd;
		private object obj;

		internal MailMerge(object obj, Word wd)
		{
			this.obj = obj;
			this.wd = wd;
		}
		/*
			wrap this com call:
			MailMerge.OpenDataSource(Name, Format, ConfirmConversions, ReadOnly, LinkToSource, AddToRecentFiles, PasswordDocument, PasswordTemplate, Revert, WritePasswordDocument, WritePasswordTemplate, Connection, SQLStatement, SQLStatement1, OpenExclusive, SubType);
		 */
		public void OpenDataSource(string Name, object Format = null, bool? ConfirmConversions = null, bool? ReadOnly = null, bool? LinkToSource = null, bool? AddToRecentFiles = null, string PasswordDocument = null, string PasswordTemplate = null, bool? Revert = null, string WritePasswordDocument = null, string WritePasswordTemplate = null, object Connection = null, string SQLStatement = null, string SQLStatement1 = null, bool? OpenExclusive = null, WdMergeSubType? SubType = null)
		{
			// A statement longer than 255 characters is split only when no second part was given.
			// For example, 300 characters become the first 255 in SQLStatement and the remaining
			// 45 in SQLStatement1.
			if (SQLStatement != null && SQLStatement.Length > 255 && string.IsNullOrEmpty(SQLStatement1))
			{
				string s0 = SQLStatement.Substring(0, 255);
				string s1 = SQLStatement.Substring(255);
				SQLStatement = s0;
				SQLStatement1 = s1;
			}
			// Arguments are passed by position, so their order must match Word's parameter list.
			// Null options become omitted arguments in Call.
			wd.Call(obj, "OpenDataSource", Name, Format, ConfirmConversions, ReadOnly, LinkToSource, AddToRecentFiles, PasswordDocument, PasswordTemplate, Revert, WritePasswordDocument, WritePasswordTemplate, Connection, SQLStatement, SQLStatement1, OpenExclusive, SubType);
		}
		/*
			wrap this com call:
			MailMerge.Execute(Pause);
		 */
		public void Execute(bool? Pause = null)
		{
			wd.Call(obj, "Execute", Pause);
		}
		/*
			wrap this com property:
			MailMerge.Destination
		*/
		
		public WdMailMergeDestination Destination
		{ 
			get
			{
				return wd.Get<WdMailMergeDestination>(obj, "Destination");
			}
			set
			{
				wd.Set(obj, "Destination", value);
			}
		}

		public void Dispose()
		{
			if (obj != null)
			{
				if (Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj); // a stand-in is no COM object
				obj = null;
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
