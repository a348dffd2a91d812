/*
 * A category with a name, optional Local value, index entries and child categories; equality,
 * hashing and ordering all use Name only.
 */
using System.Collections.Generic;

namespace Quarelix.NüHelp.CHM
{
	public class CHMCategory: System.IComparable
	{
		public string Name, Local;

		public override bool Equals(object obj)
		{
			return Name.Equals(((CHMCategory)obj).Name);
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public int CompareTo(object obj)
		{
            // Any object that is not a CHMCategory is cast to CHMIndexEntry and compared by its
            // DisplayName, so categories and index entries can sort together.
            if (obj is CHMCategory)
				return Name.CompareTo(((CHMCategory)obj).Name);
			else
				return Name.CompareTo(((CHMIndexEntry)obj).DisplayName);
		}

		public override string ToString()
		{
			return Name + (!string.IsNullOrEmpty(Local) ? ":" + Local : "");
		}

		public List<CHMIndexEntry> Entries = new List<CHMIndexEntry>();
		public List<CHMCategory> Children = new List<CHMCategory>();
	}
}
