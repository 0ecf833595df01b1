// Stand-in for Saxon-HE's Saxon.Api.Processor, DocumentBuilder and XdmNode (saxon9he-api.dll): only what
// ClientTextXmlReader calls. Documents are loaded with System.Xml into an XPathDocument.
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Saxon.Api
{
    /// <summary>The factory for document builders, XSLT compilers and serializers.</summary>
    public class Processor
    {
        public DocumentBuilder NewDocumentBuilder()
        {
            return new DocumentBuilder();
        }

        public XsltCompiler NewXsltCompiler()
        {
            return new XsltCompiler();
        }

        public Serializer NewSerializer()
        {
            return new Serializer();
        }
    }

    /// <summary>Loads source documents.</summary>
    public class DocumentBuilder
    {
        internal DocumentBuilder()
        {
        }

        /// <summary>The base URI of the documents built, against which their relative references resolve.</summary>
        public Uri BaseUri { get; set; }

        /// <summary>Reads a whole XML document from the stream. DTDs are refused.</summary>
        public XdmNode Build(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(input, settings, BaseUri?.AbsoluteUri))
            {
                return new XdmNode(new XPathDocument(reader, XmlSpace.Preserve));
            }
        }
    }

    /// <summary>Base of the XDM values; only atomic values and nodes are used here.</summary>
    public abstract class XdmValue
    {
    }

    /// <summary>A single XDM item.</summary>
    public abstract class XdmItem : XdmValue
    {
    }

    /// <summary>A node of a built document (here: its root).</summary>
    public class XdmNode : XdmItem
    {
        internal XdmNode(IXPathNavigable document)
        {
            Document = document;
        }

        internal IXPathNavigable Document { get; }
    }

    /// <summary>An atomic value, such as a string passed as a stylesheet parameter.</summary>
    public class XdmAtomicValue : XdmItem
    {
        public XdmAtomicValue(string str)
        {
            Value = str;
        }

        internal object Value { get; }
    }

    /// <summary>A qualified name, as used for stylesheet parameters.</summary>
    public class QName
    {
        public QName(string prefix, string uri, string local)
        {
            Prefix = prefix ?? string.Empty;
            Uri = uri ?? string.Empty;
            LocalName = local ?? throw new ArgumentNullException(nameof(local));
        }

        internal string Prefix { get; }

        internal string Uri { get; }

        internal string LocalName { get; }
    }
}
