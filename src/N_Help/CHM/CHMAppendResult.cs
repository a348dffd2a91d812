/*
 * Carries two node lists, RootNodes and AllNodes, returned together as one result.
 */
using System.Collections.Generic;

namespace Quarelix.NüHelp.CHM
{
    public class CHMAppendResult
    {
        public List<CHMNode> RootNodes { get; set; }
        public List<CHMNode> AllNodes { get; set; }
    }
}
