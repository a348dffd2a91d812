/*
 * Holds an anchor name and whether that anchor lies in a header.
 */
namespace Quarelix.NüHelp.CHM
{
    public class CHMAnchor
    {
        public string Anchor { get; set; }
        public bool InHeader { get; set; }
    }
}
