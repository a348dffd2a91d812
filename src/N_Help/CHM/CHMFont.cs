/*
 * Holds a font's family name, size and character set as mutable values and joins them into
 * comma-separated text.
 */
namespace Quarelix.NüHelp.CHM
{
    public class CHMFont
    {
        private string familyName;

        private int size;

        private byte charSet;

        public string FamilyName
        {
            get
            {
                return this.familyName;
            }
            set
            {
                this.familyName = value;
            }
        }

        public int Size
        {
            get
            {
                return this.size;
            }
            set
            {
                this.size = value;
            }
        }

        public byte CharSet
        {
            get
            {
                return this.charSet;
            }
            set
            {
                this.charSet = value;
            }
        }

        /// <summary>
        /// Joins the three values with commas and no spaces, so Arial, 10 and 0 give "Arial,10,0";
        /// a null family name leaves the first part empty.
        /// </summary>
        public override string ToString()
        {
            return this.FamilyName + "," + this.Size + "," + this.CharSet;
        }

        /// <summary>
        /// Leaves the family name null and both numbers zero until the setters run.
        /// </summary>
        public CHMFont()
        {
        }
    }
}
