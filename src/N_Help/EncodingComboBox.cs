/*
 * Offers every encoding that .NET reports in a drop-down list sorted by display name, optionally
 * preceded by an empty entry, and reports the selected code page. The sorted wrapper array is
 * built once in the static constructor and shared by all instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quarelix.Core.UI;
using System.Windows.Forms;

namespace Quarelix.NüHelp
{
    public class EncodingComboBox : ComboBox2
    {
        static Enc[] arrEnc = null;
        static EncodingComboBox()
        {
            EncodingInfo[] arr = Encoding.GetEncodings();
            arr = arr.OrderBy(e => e.DisplayName).ToArray();
            Enc[] arrEnc = new Enc[arr.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                arrEnc[i] = new Enc(arr[i]);
            }
            EncodingComboBox.arrEnc = arrEnc;
        }

        /// <summary>
        /// Wraps an EncodingInfo shown as "DisplayName - Name - CodePage". The code page serves as
        /// both hash code and equality key, so an Enc equals another Enc, an EncodingInfo or a
        /// plain int with the same code page. The empty entry shows as "" and uses -1.
        /// </summary>
        class Enc
        {
            public EncodingInfo enc = null;
            public Enc(EncodingInfo enc)
            {
                this.enc = enc;
            }
            public override string ToString()
            {
                return enc == null ? "" : (enc.DisplayName + " - " + enc.Name + " - " + enc.CodePage);
            }
            public override bool Equals(object obj)
            {
                int i = -1;
                if (obj is int) i = (int)obj;
                else if (obj is Enc) i = ((Enc)obj).GetHashCode();
                else if (obj is EncodingInfo) i = ((EncodingInfo)obj).CodePage;
                else return false;
                return i == GetHashCode();
            }
            public override int GetHashCode()
            {
                return enc == null ? -1 : enc.CodePage;
            }
        }

        /// <summary>
        /// Returns -1 when nothing is selected or the empty entry is selected.
        /// </summary>
        static int CP(ComboBox combo)
        {
            Enc enc = combo.SelectedItem as Enc;
            if (enc == null || enc.enc == null) return -1;
            return enc.enc.CodePage;
        }

        public EncodingComboBox(bool addNull = true)
        {
            if (addNull) Items.Add(new Enc(null));
            Items.AddRange(arrEnc);
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        public int CodePage
        {
            get { return EncodingComboBox.CP(this); }
        }
    }
}
