/*
 * Extension methods that find a child element by name, under an XmlElement or under the document
 * root, and create and append it when missing. Callers can then write settings without first
 * checking the tree.
 */
using System.Xml;

namespace Common.Util
{
    public static class XmlHelper
    {
        public static void UpdateOrCreateElement(this XmlElement element, string name, string value)
        {
            // The indexer returns the first child element with this name; any duplicates after it
            // are left untouched.
            XmlElement el = element[name];
            if (el == null)
            {
                el = element.OwnerDocument.CreateElement(name);
                element.AppendChild(el);
            }

            el.InnerText = value;
        }

        public static void UpdateOrCreateElement(this XmlElement element, string name)
        {
            XmlElement el = element[name];
            if (el == null)
            {
                el = element.OwnerDocument.CreateElement(name);
                element.AppendChild(el);
            }
        }

        public static XmlElement GetDocumentElementByName(this XmlDocument doc, string elementName)
        {
            XmlElement docElement = doc.DocumentElement;
            // A document without a root returns null; no root is created.
            if (docElement == null) return null;

            XmlElement element = docElement[elementName];

            if (element == null)
            {
                element = doc.CreateElement(elementName);
                docElement.AppendChild(element);
            }

            return element;

        }
    }

}
