// Stand-in for Saxon-HE's Saxon.Api.XsltCompiler, XsltExecutable, XsltTransformer, XmlDestination and
// Serializer (saxon9he-api.dll): only what ClientTextXmlReader calls. The work is handed on to .NET's
// System.Xml.Xsl.XslCompiledTransform, so the stylesheets must be XSLT 1.0.
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Saxon.Api
{
    /// <summary>Compiles stylesheets.</summary>
    public class XsltCompiler
    {
        internal XsltCompiler()
        {
        }

        /// <summary>Compiles the stylesheet read from the stream. document() and xsl:import/include are not allowed.</summary>
        public XsltExecutable Compile(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            var transform = new XslCompiledTransform();
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(input, settings))
            {
                transform.Load(reader, XsltSettings.Default, null);
            }
            return new XsltExecutable(transform);
        }
    }

    /// <summary>A compiled stylesheet.</summary>
    public class XsltExecutable
    {
        private readonly XslCompiledTransform transform;

        internal XsltExecutable(XslCompiledTransform transform)
        {
            this.transform = transform;
        }

        /// <summary>Makes a transformer that runs this stylesheet once.</summary>
        public XsltTransformer Load()
        {
            return new XsltTransformer(transform);
        }
    }

    /// <summary>Runs a compiled stylesheet over a source node with parameters.</summary>
    public class XsltTransformer
    {
        private readonly XslCompiledTransform transform;
        private readonly XsltArgumentList arguments = new XsltArgumentList();

        internal XsltTransformer(XslCompiledTransform transform)
        {
            this.transform = transform;
        }

        /// <summary>The source document the stylesheet starts on.</summary>
        public XdmNode InitialContextNode { get; set; }

        /// <summary>Sets the stylesheet parameter of that name to an atomic value; a later call for the same name replaces it.</summary>
        public void SetParameter(QName name, XdmValue value)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            if (!(value is XdmAtomicValue atomic))
                throw new NotSupportedException("Only atomic values can be passed as parameters.");

            arguments.RemoveParam(name.LocalName, name.Uri);
            arguments.AddParam(name.LocalName, name.Uri, atomic.Value);
        }

        /// <summary>Runs the transformation and writes its result to the destination.</summary>
        public void Run(XmlDestination destination)
        {
            if (InitialContextNode == null)
                throw new InvalidOperationException("No initial context node has been set.");
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            destination.Write(transform, InitialContextNode, arguments);
        }
    }

    /// <summary>Where a transformation's result goes.</summary>
    public abstract class XmlDestination
    {
        internal abstract void Write(XslCompiledTransform transform, XdmNode source, XsltArgumentList arguments);
    }

    /// <summary>Writes a result as text, following the stylesheet's xsl:output.</summary>
    public class Serializer : XmlDestination
    {
        private TextWriter writer;

        internal Serializer()
        {
        }

        /// <summary>The result is written to this writer, which is flushed but not closed.</summary>
        public void SetOutputWriter(TextWriter textWriter)
        {
            writer = textWriter ?? throw new ArgumentNullException(nameof(textWriter));
        }

        internal override void Write(XslCompiledTransform transform, XdmNode source, XsltArgumentList arguments)
        {
            if (writer == null)
                throw new InvalidOperationException("No output writer has been set.");

            XmlWriterSettings settings = transform.OutputSettings.Clone();
            settings.CloseOutput = false;
            // Handed over as a reader: XslCompiledTransform applies xsl:strip-space only to input it reads itself.
            using (XmlReader input = source.Document.CreateNavigator().ReadSubtree())
            using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
            {
                transform.Transform(input, arguments, xmlWriter);
            }
            writer.Flush();
        }
    }
}
