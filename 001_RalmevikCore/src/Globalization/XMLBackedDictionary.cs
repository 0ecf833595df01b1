/*
 * Flattens an XML tree into a string dictionary whose keys join element names with dots and end in
 * the attribute name, leaving out the root's own name. For example, an element client under the
 * root with attribute text gives the key client.text.
 */
using System.Collections.Generic;
using System.Xml;

namespace Ralmevik.Core.Globalization
{
    public class XMLBackedDictionary : Dictionary<string, string>
    {
        private XmlNode xmlNode;
        public Enums.ApplicationMode ApplicationMode { get; set; }

        public XMLBackedDictionary(XmlNode xmlNode, Enums.ApplicationMode applicationMode)
        {
            this.xmlNode = xmlNode;
            // ApplicationMode must be set before ProcessRoot, because the virtual ProcessElement
            // override runs from this constructor, before any subclass constructor body.
            this.ApplicationMode = applicationMode;
            ProcessRoot(this.xmlNode);
        }

        private void ProcessRoot(XmlNode xmlNode)
        {
            ProcessElement(xmlNode, string.Empty);
        }

        protected virtual void ProcessElement(XmlNode xmlNode, string prefix)
        {
            ExtractAttributes(xmlNode, prefix);
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                ProcessElement(childNode, prefix + childNode.Name + ".");
            }
        }

        private void ExtractAttributes(XmlNode xmlNode, string prefix)
        {
            XmlAttributeCollection xmlAttributeCollection = xmlNode.Attributes;
            if (xmlAttributeCollection != null)
            {
                foreach(XmlAttribute attribute in xmlAttributeCollection)
                {
                    string attributeName = (prefix + attribute.Name);
                    // When a key repeats, the first value found in document order is kept.
                    if(!base.ContainsKey(attributeName))
                        base.Add(attributeName, attribute.Value);
                }
            }
        }
    }
}
