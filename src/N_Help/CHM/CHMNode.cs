/*
 * Holds one node of a tree with child nodes, index entries, anchors and a token table.
 * InvariantNameThenName uses the "InvariantName" token when it is set and otherwise falls back to
 * Name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Quarelix.NüHelp.CHM
{
    public class CHMNode
    {
        public List<CHMNode> ChildNodes { get; set; }
        public string Name { get; set; }
        public string ImageNumber { get; set; }
        public string Local { get; set; }
        public List<CHMIndexEntry> IndexEntries { get; set; }
        public int Level { get; set; }
        
        public Settings Settings { get; set; }
        public Encoding WriteEncoding { get; set; }
        public string SourceFile { get; set; }
        public List<CHMAnchor> Anchors { get; set; }
        public Hashtable Tokens { get; set; }
        public FileInfo OriginalFile { get; set; }
        public FileInfo OriginalFile2 { get; set; }

        public CHMNode()
        {
            ChildNodes = new List<CHMNode>();
            IndexEntries = new List<CHMIndexEntry>();
            Anchors = new List<CHMAnchor>();
            // Keys match ignoring case, so a token stored as "invariantname" is still found by
            // InvariantName.
            Tokens = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        }

        public string InvariantName
        {
            get
            {
                // Hashtable gives null for a missing key. A value that is not a string makes the
                // cast throw.
                return (string)Tokens["InvariantName"];
            }
        }

        public string InvariantNameThenName
        {
            get
            {
                string invariantName = InvariantName;
                // An empty token counts as unset, so Name is used.
                if (!string.IsNullOrEmpty(invariantName))
                    return invariantName;

                return Name;
            }
        }

        public override string ToString()
        {
            // A null Name or Local becomes empty text, giving for example ":page.htm".
            return Name + ":" + Local;
        }
    }
}
