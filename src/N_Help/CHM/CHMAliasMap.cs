/*
 * Holds one alias entry: its name, numeric ID, URL and comment.
 */
namespace Quarelix.NüHelp.CHM
{
    public class CHMAliasMap
    {
        public string Alias;
        public int ID;
        public string URL;
        public string Comment;
    }
}
