using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Quarelix.Core.IO
{
    /// <summary>
    /// Base of the application's XML settings files: where they live by default, loading, saving,
    /// the XML text (for change detection) and deep copies through that text.
    /// </summary>
    public class SettingsBase
    {
        /// <summary>
        /// The file that Save writes; it is not part of the file's content.
        /// </summary>
        [XmlIgnore]
        public string FilePath { get; set; }

        /// <summary>
        /// The per-user folder of the application's settings files, created when missing.
        /// </summary>
        public static string DefaultFolder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application.ProductName);
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The settings file shared by every project, in DefaultFolder.
        /// </summary>
        public static string DefaultFilePath
        {
            get { return Path.Combine(DefaultFolder, "SharedSettings.ini"); }
        }

        public static T FromXML<T>(string filename, Encoding encoding = null, XmlSerializer serializer = null)
        {
            if (serializer == null) serializer = new XmlSerializer(typeof(T));
            using (StreamReader reader = new StreamReader(filename, encoding ?? Encoding.UTF8, true))
                return (T)serializer.Deserialize(reader);
        }

        public string ToXML(XmlSerializer serializer = null)
        {
            if (serializer == null) serializer = new XmlSerializer(GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Writes the XML to FilePath as UTF-8, creating its folder when needed.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, ToXML(), Encoding.UTF8);
        }

        /// <summary>
        /// A deep copy made through the XML text; FilePath is carried over.
        /// </summary>
        public T Clone<T>(XmlSerializer serializer = null) where T : SettingsBase
        {
            if (serializer == null) serializer = new XmlSerializer(typeof(T));
            T copy;
            using (StringReader reader = new StringReader(ToXML(serializer)))
                copy = (T)serializer.Deserialize(reader);
            copy.FilePath = FilePath;
            return copy;
        }
    }

    /// <summary>
    /// When a delimited value is put in quotation marks: Normal, only when it holds a quotation
    /// mark, the delimiter or a line break; Always; Never; NormalNeverLiterals, as Normal but never
    /// for literal tokens.
    /// </summary>
    public enum QuoteMode
    {
        Normal,
        Always,
        Never,
        NormalNeverLiterals,
    }
}
