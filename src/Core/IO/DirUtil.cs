using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Management;
using System.Text.RegularExpressions;

namespace Quarelix.Core.IO
{
	public static class DirUtil
	{
		//java File.equals returns true if both paths refer to the same directory regardless of case
		public static bool AreEqual(string path1, string path2)
		{
			// Trailing separators are stripped so that "C:\a\" and "C:\a" compare equal.
			path1 = path1.TrimEnd(new char[] { '\\', '/' });
			path2 = path2.TrimEnd(new char[] { '\\', '/' });
			bool equal = string.Compare(path1, path2, true) == 0;
			if (equal)
				return equal;
			// If the plain comparison fails, both sides are resolved to share paths, so a mapped
			// drive and its UNC form can still match.
			path1 = GetUNCPath(path1).TrimEnd(new char[] { '\\', '/' });
			path2 = GetUNCPath(path2).TrimEnd(new char[] { '\\', '/' });
			equal = string.Compare(path1, path2, true) == 0;
			if (equal)
				return equal;

			Uri uri1 = new Uri(path1.ToLower());
			Uri uri2 = new Uri(path2.ToLower());
			equal = uri1 == uri2;
			return equal;
		}
		public static string GetSnapshotFile(string root1, string root2, string root1File)
		{
			// Walks up from the file's folder until root1 is reached, then rebuilds the same
			// relative path under root2. Example: root1 C:\a, file C:\a\b\f.txt and root2 D:\x
			// give D:\x\b\f.txt.
			DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(root1File));
			List<string> hierarchy = new List<string>();
			hierarchy.Add(Path.GetFileName(root1File));
			while (d != null && !AreEqual(d.FullName, root1))
			{
				string sub = d.Name;
				hierarchy.Add(sub);
				d = d.Parent;
			}
			string target = root2;
			for (int i = hierarchy.Count - 1; i >= 0; i--)
				target = Path.Combine(target, hierarchy[i]);
			return target;
		}
		public static string GetUNCPath(string path)
		{
			char sep = Path.DirectorySeparatorChar;
			char ch = path.Length > 0 ? path[path.Length - 1] : ' ';
			bool isdir = ch == '\\' || ch == '/';
			// A separator is always appended so DirectoryInfo treats the path as a directory;
			// isdir keeps the caller's original trailing-slash form for the result.
			path = path.TrimEnd(new char[] { '\\', '/' }) + sep;

			DirectoryInfo di = new DirectoryInfo(path);
			string root = di.Root.FullName.TrimEnd(new char[] { '\\' });
			// Only a drive letter is looked up; a Unix root such as "/" has no share form.
			if (!root.StartsWith("\\\\") && root.EndsWith(":"))
			{
				ManagementObject mo = new ManagementObject();
				try
				{
					mo.Path = new ManagementPath(string.Format("Win32_LogicalDisk='{0}'", root));
					//DriveType 4 = Network Drive
					if (Convert.ToUInt32(mo["DriveType"]) == 4)
						root = Convert.ToString(mo["ProviderName"]);
					else
						// DriveType other than 4 typically it is a local drive.
						root = @"\\" + Dns.GetHostName() + @"\" + root.TrimEnd(new char[] { ':' }) + "$\\";
				}
				finally
				{
					if (mo != null)
						mo.Dispose();
				}
			}
			string path2 = Recombine(root, di);
			if (isdir)
			{
				if (path2[path2.Length - 1] != sep)
					path2 = path2 + sep;
			}
			else
			{
				path2 = path2.TrimEnd(new char[] { '\\', '/' });
			}
			return path2;
		}
		public static string GetCommonSubpath(string path1, string path2, bool unc = true)
		{
			if (unc)
			{
				path1 = GetUNCPath(path1);
				path2 = GetUNCPath(path2);
			}

			// Compares path parts case-insensitively from the start; it returns null when even the
			// first part differs.
			string[] comps1 = path1.Split(new char[] { '\\', '/' });
			string[] comps2 = path2.Split(new char[] { '\\', '/' });
			int len = Math.Min(comps1.Length, comps2.Length);
			string common = null;
			for (int i = 0; i < len; i++)
			{
				bool equal = string.Compare(comps1[i], comps2[i], true) == 0;
				if (equal)
				{
					if (common == null)
					{
						common = comps1[i];
						// A drive part like "C:" gets a backslash, so Path.Combine makes "C:\x"
						// and not the drive-relative "C:x". The empty parts before a share or
						// root path each stand for a separator, so "\\server" keeps its start.
						if (common.EndsWith(":"))
							common += "\\";
						else if (common.Length == 0)
							common += Path.DirectorySeparatorChar;
					}
					else if (comps1[i].Length == 0 && common == Path.DirectorySeparatorChar.ToString())
						common += Path.DirectorySeparatorChar;
					else
						common = Path.Combine(common, comps1[i]);
				}
				else
				{
					break;
				}
			}
			return common;
		}
		private static string Recombine(string root, DirectoryInfo d)
		{
			Stack<string> comps = new Stack<string>();
			// Stops at the drive root, so the root's own name is replaced by the given root.
			while (d.Parent != null)
			{
				comps.Push(d.Name);
				d = d.Parent;
			}
			while (comps.Count > 0)
			{
				root = Path.Combine(root, comps.Pop());
			}
			return root;
		}
		public static string[] FindUNCPaths()
		{
			DriveInfo[] drives = DriveInfo.GetDrives();
			List<string> paths = new List<string>();
			foreach (DriveInfo info in drives)
			{
				if (info.DriveType == DriveType.Network)
				{
					DirectoryInfo dir = info.RootDirectory;
					paths.Add(GetUNCPath(dir.FullName.Substring(0, 2)));
				}
			}
			return paths.ToArray();
		}

		public static IEnumerable<string> GetFiles(string searchPatterns, IList<string> names)
		{
			List<Regex> regexs = new List<Regex>();
			// Patterns are separated by '|'; each name is returned at most once, in the order of
			// the input list.
			string[] ar = searchPatterns.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < ar.Length; i++)
			{
				string s = ar[i];
				regexs.Add(FindFilesPatternToRegex.Convert(s));
			}
			foreach (string nm in names)
			{
				for (int i = 0; i < regexs.Count; i++)
				{
					if (regexs[i].IsMatch(nm))
					{
						yield return nm;
						break;	// Return file once and only once (avoid multiple *dir* cases)
					}
				}
			}
			yield break;
		}

		//  Convert a pattern to equivalent Regex.
		//      
		//  Convert windows pattern to flavored regex:             
		//  remark: - there is need to precisely translate aDir.GetFiles 
		//  filtering method, so file name*  gives file name,  filename.ext
		//  and filename.bak etc.	   
		//  tried to do it in the simplest way possible.
		internal static class FindFilesPatternToRegex
		{
			private static Regex HasQuestionMarkRegEx = new Regex(@"\?", RegexOptions.Compiled);
			private static Regex IllegalCharactersRegex = new Regex("[" + @"\/:<>|" + "\"]", RegexOptions.Compiled);
			private static Regex CatchExtensionRegex = new Regex(@"^\s*.+\.([^\.]+)\s*$", RegexOptions.Compiled);
			private static string NonDotCharacters = @"[^.]*";

			public static Regex Convert(string pattern)
			{
				if (pattern == null)
					throw new ArgumentNullException();
				pattern = pattern.Trim();
				if (pattern.Length == 0)
					throw new ArgumentException("Pattern is empty.");
				if (IllegalCharactersRegex.IsMatch(pattern))
					throw new ArgumentException("Patterns contains ilegal characters.");

				// Copies the Windows rule: a pattern with exactly a 3-character extension and no
				// '?' also matches longer extensions, so "*.txt" matches "a.txte". A '?' anywhere,
				// or any other extension length, makes the match exact.
				bool hasExtension = CatchExtensionRegex.IsMatch(pattern);
				bool matchExact = false;
				if (HasQuestionMarkRegEx.IsMatch(pattern))
					matchExact = true;
				else if (hasExtension)
					matchExact = CatchExtensionRegex.Match(pattern).Groups[1].Length != 3;
				string regexString = Regex.Escape(pattern);
				// After Regex.Escape, '*' appears as "\*" and '?' as "\?"; these become ".*" and
				// "." again.
				regexString = "^" + Regex.Replace(regexString, @"\\\*", ".*");
				regexString = Regex.Replace(regexString, @"\\\?", ".");
				if (!matchExact && hasExtension)
					regexString += NonDotCharacters;
				regexString += "$";
				Regex basicFilePatternRegex = new Regex(regexString,
					RegexOptions.IgnoreCase | RegexOptions.Compiled);
				return basicFilePatternRegex;
			}
		}
	}
}
