/*
 * Looks up elements in documents that may use a single namespace: names are qualified with the
 * stored namespace unless that namespace is null.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace WorkSpaceOnePublisher.Helpers
{
    class XmlHelper
    {
        private readonly XNamespace _docNamespace;

        public XmlHelper(XNamespace docNameSpace)
        {
            _docNamespace = docNameSpace;
        }

        internal IEnumerable<XElement> GetDescendants(XDocument doc, string element)
        {
            return _docNamespace == null ? doc.Descendants(element) : doc.Descendants(_docNamespace + element);
        }

        /// <summary>
        /// A missing child yields an empty string; noNamespace looks the name up unqualified.
        /// </summary>
        private string GetElementValue(XElement element, string elementName, bool noNamespace = false)
        {
            var childElement = element.Element(noNamespace ? elementName : _docNamespace + elementName);
            return childElement != null ? childElement.Value : string.Empty;
        }
    }
}
