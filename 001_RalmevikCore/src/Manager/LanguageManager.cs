/*
 * Reads the client text XML for the given application mode, picks the node that holds that mode's
 * strings, and wraps a copy of it in a LangaugeStringDictionary; the manager itself is a single
 * lazily created instance with no other state.
 */
using log4net;
using System;
using System.Xml;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Globalization;

namespace Ralmevik.Core.Manager
{
    public class LanguageManager
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LanguageManager));

        private static LanguageManager instance;

        private LanguageManager()
        {
        }

        public static LanguageManager GetInstance()
        {
            if (instance == null)
            {
                instance = new LanguageManager();
            }
            return instance;
        }

        /// <summary>
        /// In RALMEVIK mode the language element whose code attribute equals languageCode is
        /// chosen, otherwise the first root element anywhere in the document. Any failure,
        /// including no matching node (node.Clone then throws on null), is logged and null is
        /// returned.
        /// </summary>
        public LangaugeStringDictionary GetContent(string languageCode, ApplicationMode applicationMode)
        {
            LangaugeStringDictionary stringDictionary = null;

            try
            {
                XmlDocument doc = ClientTextXmlReader.GetInstance(applicationMode);
                XmlNode node = null;
                if (applicationMode == ApplicationMode.RALMEVIK)
                {
                    node = doc.DocumentElement.SelectSingleNode("/clientTexts/language[@code='" + languageCode + "']");
                }
                else
                {
                    node = doc.DocumentElement.SelectSingleNode("//root");
                }
                // Clone makes a deep copy, so the dictionary holds its own subtree rather than
                // nodes still attached to doc.
                stringDictionary = new LangaugeStringDictionary(node.Clone(), applicationMode);
            }
            catch (Exception ex)
            {
                logger.Error("LanguageManager.GetContent() : Unable to read the Langauge file ", ex);
            }
            return stringDictionary;
        }
    }
}
