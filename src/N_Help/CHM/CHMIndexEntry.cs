/*
 * Holds one help index entry whose named fields live in a case-insensitive token table behind
 * typed properties. DisplayName picks the text shown, CompareTo sorts entries by it against other
 * entries or categories, and the static Split breaks delimited strings where a doubled delimiter
 * stands for a literal one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quarelix.NüHelp.CHM
{
    public class CHMIndexEntry : IComparable
    {
        public string Name;
        public string UncleanName;
        /// <summary>
        /// Keys match regardless of case, so "text" and "Text" name the same field; a missing key
        /// reads as null.
        /// </summary>
        public Hashtable tokens = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        public string Text { get { return (string)tokens["Text"]; } set { tokens["Text"] = value; } }
        public string SeeAlso { get { return (string)tokens["SeeAlso"]; } set { tokens["SeeAlso"] = value; } }
        public string Local { get { return (string)tokens["Local"]; } set { tokens["Local"] = value; } }
        /// <summary>
        /// Unlike the other fields, a missing value reads as an empty string, so ToString can test
        /// its Length directly.
        /// </summary>
        public string Categories { get { return (string)tokens["Categories"] ?? ""; } set { tokens["Categories"] = value; } }
        public string Bookmark { get { return (string)tokens["Bookmark"]; } set { tokens["Bookmark"] = value; } }
        public string Keywords { get { return (string)tokens["Keywords"]; } set { tokens["Keywords"] = value; } }

        public static string[] Split(string s, char[] delims)
        {
            if (string.IsNullOrEmpty(s))
                return new string[] { };

            // split string into little units first, it's easier
            // then fix up the units that contain the delim characters
            for (int i = 0; i < delims.Length; i++)
            {
                char c = delims[i];
                // Each doubled delimiter becomes the control character whose code is that
                // delimiter's index, hiding it from the split: with delims {','}, "a,,b,c" becomes
                // "a" + char 0 + "b,c", splits into two parts, and is restored to "a,b" and "c".
                string dd = "" + c + c;
                s = s.Replace(dd, "" + (char)i);
            }

            var a = s.Split(delims, StringSplitOptions.RemoveEmptyEntries);

            List<string> list = new List<string>();
            for (int i = 0; i < a.Length; i++)
            {
                string t = a[i];
                for (int j = 0; j < delims.Length; j++)
                {
                    char c = delims[j];
                    t = t.Replace((char)j, c);
                }
                t = t.Trim();
                if (t.Length > 0)
                    list.Add(t);
            }

            return list.ToArray();
        }

        public string DisplayName
        {
            get
            {
                // Falls back from Text to Name, then to a see-also label when both are empty.
                string displayName = string.IsNullOrEmpty(Text) ? Name : Text;
                if (string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(SeeAlso))
                    displayName = "(see also " + SeeAlso + ")";
                return displayName;
            }
        }

        public int CompareTo(object obj)
        {
            if (obj is CHMIndexEntry)
            {
                CHMIndexEntry other = (CHMIndexEntry)obj;
                // Uses culture-sensitive string order; any argument that is not an entry is cast
                // to CHMCategory, so other types throw InvalidCastException.
                return DisplayName.CompareTo(other.DisplayName);
            }
            else
            {
                return DisplayName.CompareTo(((CHMCategory)obj).Name);
            }
        }

        public override string ToString()
        {
            return DisplayName + ":" + Local + (Categories.Length > 0 ? " Categories=" + Categories : "");
        }
    }
}
