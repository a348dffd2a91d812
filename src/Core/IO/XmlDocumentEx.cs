using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Quarelix.Core.IO
{
    public static class XmlDocumentEx
    {
        /// <summary>
        /// The document as indented text, one element a line, indented by indentation times
        /// indentChar a level; newLineOnAttributes puts each attribute on a line of its own. No XML
        /// declaration is written.
        /// </summary>
        public static string ToStringFormatted(XmlDocument doc, int indentation, char indentChar, bool newLineOnAttributes)
        {
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = new string(indentChar, indentation),
                NewLineOnAttributes = newLineOnAttributes,
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Auto,
            };
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
                doc.Save(writer);
            return sb.ToString();
        }
    }
}
