/*
 * Builds a composite key from an ordered sequence of values, for use as a dictionary or set key
 * where several values together identify an entry. Each constructor copies its input into private
 * storage, so later changes to the source collection do not alter the key. Equals and GetHashCode
 * compare position by position. When a StringComparer was given, both use it for string elements,
 * which keeps equal keys hashing alike under that comparer.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;

namespace Quarelix.Core.Utils
{
	/// <summary>
	/// Only the third constructor sets Comparer; the other two leave it null.
	/// </summary>
	public class MultiKey
	{
		public StringComparer Comparer { get; private set; }

		private IList<object> keys2 = null;

		/// <summary>
		/// Arrays and ILists are copied into a fixed-size array; any other enumerable is read once
		/// into a List.
		/// </summary>
		public MultiKey(IEnumerable e)
		{
			if (e is Array)
			{
				Array a = (Array)e;
				keys2 = new object[a.Length];
				for (int i = keys2.Count - 1; i >= 0; --i)
				{
					keys2[i] = a.GetValue(i);
				}
			}
			else if (e is IList)
			{
				IList list = (IList)e;
				keys2 = new object[list.Count];
				for (int i = keys2.Count - 1; i >= 0; --i)
				{
					keys2[i] = list[i];
				}
			}
			else
			{
				keys2 = new List<object>();
				IEnumerator en = e.GetEnumerator();
				while (en.MoveNext())
				{
					keys2.Add(en.Current);
				}
			}
		}

		/// <summary>
		/// Requires at least two keys, so the shape differs from the enumerable and comparer
		/// overloads.
		/// </summary>
		public MultiKey(object key1, object key2, params object[] keys)
		{
			keys2 = new object[2 + keys.Length];
			keys2[0] = key1;
			keys2[1] = key2;

			for (int i = keys.Length - 1; i >= 0; --i)
				keys2[i + 2] = keys[i];
		}

		public MultiKey(StringComparer comparer, params object[] keys)
		{
			this.Comparer = comparer;
			keys2 = new object[keys.Length];
			for (int i = keys.Length - 1; i >= 0; --i)
				keys2[i] = keys[i];
		}

		/// <summary>
		/// Returns a new array each call, so callers cannot change the key.
		/// </summary>
		public object[] Keys
		{
			get
			{
				return keys2.ToArray();
			}
		}

		/// <summary>
		/// Keys of different length are never equal. Only this instance's Comparer is consulted,
		/// and only when both elements at a position are strings.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is MultiKey))
				return false;

			MultiKey other = (MultiKey)obj;

			if (other.keys2.Count != keys2.Count)
				return false;

			StringComparer strComparer = this.Comparer;

			if (strComparer != null)
			{
				for (int i = 0; i < other.keys2.Count; ++i)
				{
					object o1 = other.keys2[i];
					object o2 = keys2[i];

					if (o1 == null)
					{
						if (o2 != null)
							return false;
					}
					else if (o1 is string && o2 is string)
					{
						if (strComparer.Compare((string)o1, (string)o2) != 0)
							return false;
					}
					else if (!o1.Equals(o2))
					{
						return false;
					}
				}
			}
			else
			{
				for (int i = 0; i < other.keys2.Count; ++i)
				{
					object o1 = other.keys2[i];
					object o2 = keys2[i];

					if (o1 == null)
					{
						if (o2 != null)
							return false;
					}
					else if (!o1.Equals(o2))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Null elements are skipped. For keys ("a", 1) the result is (17*29 + hash("a"))*29 + 1.
		/// Multiplication wraps on overflow in the default unchecked context.
		/// </summary>
		public override int GetHashCode()
		{
			int h = 17;

			StringComparer strComparer = this.Comparer;

			if (strComparer != null)
			{
				foreach (object o in keys2)
				{
					if (o == null)
						continue;
					int oh;
					if (o is string)
						oh = strComparer.GetHashCode((string)o);
					else
						oh = o.GetHashCode();
					h = h * 29 + oh;
				}
			}
			else
			{
				foreach (object o in keys2)
				{
					if (o == null)
						continue;
					h = h * 29 + o.GetHashCode();
				}
			}

			return h;
		}

		/// <summary>
		/// Nulls append nothing, and the separator depends on the text built so far, so (null, "x")
		/// yields "x".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (object o in keys2)
			{
				if (sb.Length > 0)
					sb.Append(", ");

				// Dates print as year-month-day with no time part.
				if (o is DateTime)
					sb.Append(((DateTime)o).ToString("yyyy-MM-dd"));
				else
					sb.Append(o);
			}
			return sb.ToString();
		}
	}
}
