using log4net;
using Newtonsoft.Json;
using Saxon.Api;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.Globalization
{
    /// <summary>
    /// This class holds all the language instances to support multi lanugages.
    /// </summary>
    public class ClientTextXmlReader
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(ClientTextXmlReader));

        /// <summary>
        /// Gets or sets ralmevik instance
        /// </summary>
        private static XmlDocument ralmevikInstance;

        /// <summary>
        /// Gets or sets styleguard instance
        /// </summary>
        private static XmlDocument styleGuardInstance;

        /// <summary>
        /// Gets or sets pelrilor instance
        /// </summary>
        private static XmlDocument pelrilorInstance;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientTextXmlReader"/> class.
        /// </summary>
        private ClientTextXmlReader()
        {

        }

        /// <summary>
        /// Handles the 'OpenDescriptionTaskPaneEvent' event of the 'Ribbon' control.
        /// </summary>
        private void Ribbon_OpenDescriptionTaskPaneEvent()
        {
            RibbonEventManager.RaiseOpenCustomTaskPaneEvent(true);
        }

        /// <summary>
        /// Creates an instance for the detector mode specified
        /// </summary>
        /// <param name="applicationMode">The detector mode is used to manage whether Ralmevik should be used or styleguard</param>
        /// <returns>
        /// A XmlDocument instance which holds the client texts.
        /// </returns>
        private static XmlDocument CreateInstance(ApplicationMode applicationMode)
        {
            try
            {
                Stream clientTextsXmlStream = null;
                if (applicationMode == ApplicationMode.RALMEVIK)
                {
                    clientTextsXmlStream = AssemblyUtils.GetResourceStream("Ralmevik.Core.Resources.Langauge.ClientTexts.xml");
                }
                else
                {
                    // Blocks the calling thread until the server answers; the request itself gives
                    // up after its 10 second timeout, and a failed fetch comes back as null rather
                    // than an exception.
                    clientTextsXmlStream = GetUrlStreamSynchronously().Result;
                }

                // A missing resource or a failed download ends here with null, so the caller gets
                // no document and may retry on the next call.
                if (clientTextsXmlStream == null)

                    return null;

                // The stylesheet is applied to built-in and downloaded texts alike, so both must
                // share the element layout it expects.
                Stream xsltStream = AssemblyUtils.GetResourceStream("Ralmevik.Core.Resources.Langauge.convertClientTexts2AppSpecific.xslt");

                Processor processor = new Processor();
                DocumentBuilder builder = processor.NewDocumentBuilder();
                // Relative references inside the source or stylesheet resolve against the add-in's
                // own folder.
                builder.BaseUri = new Uri(AssemblyUtils.GetExecutingAssemblyPath());
                // Load the source document from the client texts stream
                XdmNode source = builder.Build(clientTextsXmlStream);

                // Compile the XSLT stylesheet
                XsltCompiler compiler = processor.NewXsltCompiler();
                XsltExecutable exec = compiler.Compile(xsltStream);
                XsltTransformer transformer = exec.Load();
                transformer.InitialContextNode = source;
                // The stylesheet receives the mode in lower case, such as "pelrilor" for PELRILOR,
                // and must compare against that spelling.
                transformer.SetParameter(new QName(string.Empty, string.Empty, "applicationMode"), new XdmAtomicValue(applicationMode.ToString().ToLower()));

                // Create a serializer, with output to a StringWriter
                Serializer serializer = processor.NewSerializer();
                StringWriter output = new StringWriter();
                serializer.SetOutputWriter(output);


                // Transform the source XML to the string writer
                transformer.Run(serializer);

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(output.ToString());
                // The declaration node is created but never inserted, so the document has no
                // declaration.
                xmlDocument.CreateXmlDeclaration("1.0", Encoding.UTF8.HeaderName, null);

                // Reaching this point means the texts loaded, so the user-facing error message
                // flag is switched off.
                UserErrorMessageUtils.showErrorUserMessage = false;

                return xmlDocument;

            }
            catch (NullReferenceException ex)
            {
                // A null stream or node here is taken to come from a failed download and is logged
                // as a connection issue.
                logger.Error("Internet connection issue. " + ex.Message);
            }
            catch (Exception ex)
            {
                logger.Error("The client texts could not be built.", ex);
            }
            // Any failure yields null, which GetInstance does not cache, so the next lookup builds
            // again.
            return null;
        }

        /// <summary>
        /// Gets the XML document instance based on the mode specified.
        /// </summary>
        /// <param name="applicationMode">The document detector mode.</param>
        /// <returns>
        /// The xml document instance for the detector mode.
        /// </returns>
        public static XmlDocument GetInstance(ApplicationMode applicationMode)
        {
            // Each variant keeps one cached document, built lazily on first request; none of this
            // is guarded for concurrent callers.
            if (applicationMode == ApplicationMode.RALMEVIK)
            {
                if (ralmevikInstance == null)
                    ralmevikInstance = CreateInstance(applicationMode);
                return ralmevikInstance;
            }
            else if (applicationMode == ApplicationMode.PELRILOR || applicationMode == ApplicationMode.PELRILOR_DEV)
            {
                // if we are working on Pelrilor_DEV server connect to the Pelrilor publising server
                if (applicationMode == ApplicationMode.PELRILOR_DEV)
                    applicationMode = ApplicationMode.PELRILOR;

                // PELRILOR and PELRILOR_DEV share one cached document, always built with the PELRILOR
                // mode value.
                if (pelrilorInstance == null)
                    pelrilorInstance = CreateInstance(applicationMode);
                return pelrilorInstance;
            }
            else if ((applicationMode == ApplicationMode.STYLEGUARD) || (applicationMode == ApplicationMode.STYLEGUARD_DEV))
            {
                // Both StyleGuard modes share one cached document built as STYLEGUARD.
                applicationMode = ApplicationMode.STYLEGUARD;
                if (styleGuardInstance == null)
                    styleGuardInstance = CreateInstance(applicationMode);
                return styleGuardInstance;
            }
            // Any other mode has no texts and gets null.
            return null;
        }

        /// <summary>
        /// Gets url stream synchronously.
        /// </summary>
        /// <returns></returns>
        public static async Task<Stream> GetUrlStreamSynchronously()
        {
            string url = string.Empty;

            ApplicationManager applicationManager = ApplicationManager.GetInstance();

            // The language comes from the host application's culture; if no known host is detected
            // the URL stays empty and the request fails into the catch blocks.
            if (applicationManager.IsWordApplication)
            {
                url = PelrilorSettingsUtils.GetBaseServerAddress()
                                        + string.Format(Resources.URLResource.LANGUAGE_URL,
                                        PelrilorSettingsUtils.GetWordApplicationLanguageCultureInfo());
            }
            else if (applicationManager.IsOutlookApplication)
            {
                url = PelrilorSettingsUtils.GetBaseServerAddress()
                                        + string.Format(Resources.URLResource.LANGUAGE_URL,
                                        PelrilorSettingsUtils.GetOutlookApplicationLanguageCultureInfo());
            }
            else if (applicationManager.IsPowerPointApplication)
            {
                url = PelrilorSettingsUtils.GetBaseServerAddress()
                                        + string.Format(Resources.URLResource.LANGUAGE_URL,
                                        PelrilorSettingsUtils.GetPowerPointApplicationLanguageCultureInfo());
            }

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Despite the async signature, every step blocks on its task, so the
                        // method finishes synchronously before returning.
                        HttpLoggingUtils.LogRequestAsync(logger, "GetUrlStreamSynchronously", request).GetAwaiter().GetResult();
                        using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                        {
                            var responseBody = HttpLoggingUtils.ReadAndLogResponseAsync(logger, "GetUrlStreamSynchronously", request, response).GetAwaiter().GetResult();

                            // The response body is read and logged before the status check, so
                            // failed responses are logged too.
                            if (!response.IsSuccessStatusCode)
                                return null;

                            // Convert JSON to XML
                            var xmlDocument = JsonConvert.DeserializeXNode(responseBody, "root");
                            // Access the properties within the outer JSON object
                            var rootElement = xmlDocument?.Root; //root
                            var clientNode = rootElement?.Element("client");

                            // Transform all the 'text' and 'name' elements to attributes
                            if (clientNode != null)
                            {
                                // Descendants is lazy while the loop edits the tree; removed child
                                // elements were already visited or are skipped harmlessly only
                                // because a removed child's own children are not needed.
                                var allDescendants = clientNode.Descendants();
                                foreach (var element in allDescendants)
                                {
                                    // A "text" child wins over a "name" child; when both exist
                                    // only "text" becomes an attribute and "name" stays an
                                    // element.
                                    var textElement = element.Element("text");
                                    if (textElement != null)
                                    {
                                        var textValue = textElement.Value;
                                        element.SetAttributeValue("text", textValue);
                                        textElement.Remove(); // Remove the 'text' element
                                    }
                                    else
                                    {
                                        var nameElement = element.Element("name");
                                        if (nameElement != null)
                                        {
                                            var nameValue = nameElement.Value;
                                            element.SetAttributeValue("name", nameValue);
                                            nameElement.Remove(); // Remove the 'name' element
                                        }
                                    }
                                }
                            }

                            // If the JSON had no root the stream holds only the declaration, which
                            // makes the later XML build fail and return null.
                            Stream stream = StringToStream("<?xml version=\"1.0\"?>" + rootElement?.ToString());
                            UserErrorMessageUtils.showErrorUserMessage = false;
                            return stream;
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    logger.Error("HTTP request timed out.", ex);
                    // Timeouts surface as TaskCanceledException and share the failure handling
                    // used for request errors.
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (HttpRequestException ex)
                {
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                    logger.Error("Class:" + MethodBase.GetCurrentMethod().DeclaringType?.Name + ">Method" + MethodBase.GetCurrentMethod().Name + ">Error:" + ex.Message);
                }
                catch (Exception ex)
                {
                    logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." +
                                                MethodBase.GetCurrentMethod().Name + "()", ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Strings to stream.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns></returns>
        private static Stream StringToStream(string str)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(str));
        }
    }
}
