/*
 * Resolves a topic string to a CHMNode by looking it up in seven case-insensitive tables that
 * Append fills. Each node is keyed by its invariant name, by its header name, and by the file name
 * of its Local path. The header and file names are also keyed in a spaces-to-dashes form and in a
 * form with spaces and dashes removed. FindNode2 tries the tables from the most exact to the
 * loosest and stops at the first hit. When a key is shared by several nodes, the first one
 * appended is returned and the lookup counts as ambiguous. Append must run before any lookup, and
 * later calls add to the same tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quarelix.NüHelp.CHM
{
	public class CHMNodeTopicMatcher
	{
		private Hashtable htInvarName = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		private Hashtable htHeaderTextExact = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		private Hashtable htHeaderTextApprox = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		private Hashtable htHeaderTextNoSpaces = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		private Hashtable htLocalExact = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		private Hashtable htLocalApprox = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		private Hashtable htLocalNoSpaces = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

		private enum ReplaceMode { Exact, ReplaceSpacesWithDashes, RemoveSpacesAndDashes };

		public CHMNodeTopicMatcher() {}

		public CHMNode FindNode(string topic)
		{
			bool isAmbiguous = false;
			List<CHMNode> nodes = null;
			return FindNode2(topic, out isAmbiguous, out nodes);
		}

		public bool IsAmbiguous(string topic)
		{
			bool isAmbiguous = false;
			List<CHMNode> nodes = null;
			CHMNode n2 = FindNode2(topic, out isAmbiguous, out nodes);
			return isAmbiguous;
		}

		public List<CHMNode> GetAmbiousNodes(string topic)
		{
			bool isAmbiguous = false;
			List<CHMNode> nodes = null;
			CHMNode n2 = FindNode2(topic, out isAmbiguous, out nodes);
			return nodes;
		}

		/// <summary>
		/// The topic is changed the same way Add changed the keys, so "Getting Started" is also
		/// tried as "Getting-Started" and then "GettingStarted". At each level header text is tried
		/// before the file name. The out values come from the last table tried, so nodes is null
		/// when nothing matched.
		/// </summary>
		private CHMNode FindNode2(string topic, out bool isAmbiguous, out List<CHMNode> nodes)
		{
			CHMNode n = GetNode(htInvarName, topic, out isAmbiguous, out nodes);
			if (n == null)
				n = GetNode(htHeaderTextExact, topic, out isAmbiguous, out nodes);
			if (n == null)
				n = GetNode(htLocalExact, topic, out isAmbiguous, out nodes);
			if (n == null)
				n = GetNode(htHeaderTextApprox, topic.Replace(' ', '-'), out isAmbiguous, out nodes);
			if (n == null)
				n = GetNode(htLocalApprox, topic.Replace(' ', '-'), out isAmbiguous, out nodes);
			if (n == null)
				n = GetNode(htHeaderTextNoSpaces, topic.Replace(" ", "").Replace("-", ""), out isAmbiguous, out nodes);
			if (n == null)
				n = GetNode(htLocalNoSpaces, topic.Replace(" ", "").Replace("-", ""), out isAmbiguous, out nodes);
			return n;
		}

		/// <summary>
		/// A miss leaves list null and returns null. A hit returns the first node stored under the
		/// key, and isAmbiguous is true when two or more nodes share it.
		/// </summary>
		private static CHMNode GetNode(Hashtable ht, string topic, out bool isAmbiguous, out List<CHMNode> list)
		{
			isAmbiguous = false;
			list = (List<CHMNode>)ht[topic];
			if (list == null)
				return null;
			isAmbiguous = (list.Count > 1);
			return list[0];
		}

		public void Append(List<CHMNode> list)
		{
			string invarName;
			string localName;

			foreach (CHMNode n in list)
			{
				invarName = n.InvariantName;
				Add(n.InvariantName, htInvarName, n, ReplaceMode.Exact);

				Add(n.Name, htHeaderTextExact, n, ReplaceMode.Exact);
				Add(n.Name, htHeaderTextApprox, n, ReplaceMode.ReplaceSpacesWithDashes);
				Add(n.Name, htHeaderTextNoSpaces, n, ReplaceMode.RemoveSpacesAndDashes);

				if (!string.IsNullOrEmpty(n.Local))
				{
					// Only the file name is keyed, so a Local of "html/intro.htm" matches the
					// topic "intro".
					localName = System.IO.Path.GetFileNameWithoutExtension(n.Local);
					Add(localName, htLocalExact, n, ReplaceMode.Exact);
					Add(localName, htLocalApprox, n, ReplaceMode.ReplaceSpacesWithDashes);
					Add(localName, htLocalNoSpaces, n, ReplaceMode.RemoveSpacesAndDashes);
				}
			}
		}

		private static void Add(string s, Hashtable ht, CHMNode n, ReplaceMode rm)
		{
			// Null or empty names are skipped, so a node without a name is only reachable through
			// its other keys.
			if (string.IsNullOrEmpty(s))
				return;

			if (rm == ReplaceMode.RemoveSpacesAndDashes)
				s = s.Replace(" ", "").Replace("-", "");
			else if (rm == ReplaceMode.ReplaceSpacesWithDashes)
				s = s.Replace(' ', '-');

			// Nodes with the same key pile up in the order they were appended, and that order
			// decides which node GetNode returns.
			List<CHMNode> list = (List<CHMNode>)ht[s];
			if (list == null)
			{
				list= new List<CHMNode>();
				ht[s] = list;
			}

			list.Add(n);
		}
	}
}
