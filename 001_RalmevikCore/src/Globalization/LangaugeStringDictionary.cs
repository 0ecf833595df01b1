/*
 * Looks up client text strings for one application mode. While the base class flattens the XML,
 * each element's attribute named after the lowercased mode replaces its text attribute. GetValue
 * then reads the resulting text entries by short key.
 */
using System;
using System.Xml;

namespace Ralmevik.Core.Globalization
{
    public class LangaugeStringDictionary : XMLBackedDictionary
    {
        public LangaugeStringDictionary(XmlNode xmlNode, Enums.ApplicationMode applicationMode) : base(xmlNode, applicationMode)
        {

        }

        public string GetValue(string key)
        {
            try
            {
                // A key such as save becomes client.save.text. A missing entry makes the indexer
                // throw KeyNotFoundException, which is caught, so the method returns null.
                key = string.Format("client.{0}.text", key);
                return this[key];
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        protected override void ProcessElement(XmlNode xmlNode, string prefix)
        {          
            XmlAttributeCollection xmlAttributeCollection = xmlNode.Attributes;
            if (xmlAttributeCollection != null)
            {
                // With mode STYLEGUARD, an element whose text is Save and whose styleguard
                // attribute is Store ends up with text Store and no styleguard attribute. The
                // change is made in the passed document itself, before the base class reads the
                // attributes.
                XmlAttribute applicationModeAttribute = xmlAttributeCollection[ApplicationMode.ToString().ToLower()];
                if (applicationModeAttribute != null)
                {
                    XmlAttribute textAttribute = xmlAttributeCollection["text"];
                    if(textAttribute != null)
                    {
                        xmlNode.Attributes.Remove(textAttribute);
                    }
                    XmlAttribute attribute = xmlNode.OwnerDocument.CreateAttribute("text");
                    attribute.Value = applicationModeAttribute.Value;
                    xmlNode.Attributes.Append(attribute);
                    xmlNode.Attributes.Remove(applicationModeAttribute);
                }
            }
            // The base call extracts the attributes and recurses into the children, and each child
            // comes back through this override.
            base.ProcessElement(xmlNode, prefix);
        }
    }
}
