/*
 * Converts between XDocument and XmlDocument by streaming one through a reader into the other.
 * FormDefinition uses ToXmlDocument to turn its JSON-derived XDocument into an XmlDocument.
 */
using System.Xml;
using System.Xml.Linq;

namespace IssuesProvider.IrsModel
{
    public static class DocumentExtensions
    {
        public static XmlDocument ToXmlDocument(this XDocument xDocument)
        {
            var xmlDocument = new XmlDocument();
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDocument.Load(xmlReader);
            }
            return xmlDocument;
        }

        public static XDocument ToXDocument(this XmlDocument xmlDocument)
        {
            using (var nodeReader = new XmlNodeReader(xmlDocument))
            {
                // Positions the reader on the root element, skipping any declaration or leading
                // nodes, before XDocument.Load reads it.
                nodeReader.MoveToContent();
                return XDocument.Load(nodeReader);
            }
        }
    }
}
