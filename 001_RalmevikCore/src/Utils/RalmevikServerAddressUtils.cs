/*
 * Keeps a list of server entries in an XML file under the user's application-data folder and
 * caches the active entry in a static field. The static constructor runs Init once. Init merges
 * web-client URLs from the INI file, strips default ports, makes sure a default server entry
 * exists under https, and then caches the element whose active attribute is "true".
 * AddOrUpdateServerAddress and RemoveServerAddress load the whole file, edit it, save it back and
 * move the cached active element. The getters read that cached element, or reload the file. A
 * cached element stays tied to the XDocument it was read from, not to later loads of the file.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Resources;

namespace Ralmevik.Core.Utils
{
    public class RalmevikServerAddressUtils
    {
        /// <summary>
        /// Used only by validateClientByIp, to append the platform query string to the request URL.
        /// </summary>
        private static ApplicationManager appManager;

        /// <summary>
        /// Null until Init finds an entry marked "true" or AddOrUpdateServerAddress sets one.
        /// GetActiveServerAddress, IsSaaS and RemoveServerAddress all read it.
        /// </summary>
        private static XElement activeServerXMLElement;

        /// <summary>
        /// Logs under the ApplicationManager type's logger name, so this class's errors appear
        /// under that name.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(ApplicationManager));

        /// <summary>
        /// The runtime runs this once, before the first member access, so every public method sees
        /// the file state and active element that Init set up.
        /// </summary>
        static RalmevikServerAddressUtils()
        {
            Init();
        }

        private static void Init()
        {
            appManager = ApplicationManager.GetInstance();

            // Init is called only from the static constructor, while the field still has its
            // default null, so this block runs.
            if (activeServerXMLElement == null)
            {
                IEnumerable<XElement> serverAddresses;
                XDocument xmlDoc = null;
                string ralmevikServerAddressesFilePath = GetServerAddressesFilePath();

                // A missing or zero-length file is first given the bare root node, so that
                // XDocument.Load inside the INI import has something to parse.
                if (!File.Exists(ralmevikServerAddressesFilePath) || new FileInfo(ralmevikServerAddressesFilePath).Length == 0)
                {
                    File.WriteAllText(ralmevikServerAddressesFilePath, StringResource.RALMEVIK_SERVERS_ROOT_NODE);

                    xmlDoc = createRalmevikServerAddressesFromINIFile(ralmevikServerAddressesFilePath);
                }
                else if (File.Exists(ralmevikServerAddressesFilePath))
                {
                    xmlDoc = createRalmevikServerAddressesFromINIFile(ralmevikServerAddressesFilePath);
                }

                // xmlDoc is still null here only when the INI import returned null because there
                // were no web-client URLs. In that case the file is loaded as it stands, and a
                // root-only file is written first if none exists.
                if (xmlDoc == null)
                {
                    if (!File.Exists(ralmevikServerAddressesFilePath))
                    {
                        File.WriteAllText(ralmevikServerAddressesFilePath, StringResource.RALMEVIK_SERVERS_ROOT_NODE);
                    }

                    xmlDoc = XDocument.Load(ralmevikServerAddressesFilePath);
                }

                if (xmlDoc != null)
                {
                    serverAddresses = xmlDoc.Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME);
                    // Rewrites stored addresses ending in ":443" or ":80" without the default port
                    // of their own protocol, saving after each one. For example, "srv:443" under
                    // https becomes "srv", while "srv:80" under https is left as it is. ToList
                    // takes a snapshot first, so that changing attributes does not disturb the
                    // enumeration.
                    serverAddresses.Where(x=> x.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value.EndsWith(":443") || x.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value.EndsWith(":80")).ToList().ForEach(serverElement =>
                    {
                        string serverAddress = serverElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value;

                        serverAddress = RemoveDefaultPortNumbers(serverElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value, serverAddress);

                        serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME, serverAddress);

                        xmlDoc.Save(ralmevikServerAddressesFilePath);

                        serverAddresses = xmlDoc.Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME);
                    });

                    // Found by exact address match, after the port stripping above, so a stored
                    // "default:443" under https already matches the bare default address.
                    XElement defaultServerElement = serverAddresses.FirstOrDefault(x => x.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value == StringResource.RALMEVIK_DEFAULT_SERVER_ADDRESS);

                    // A default server stored under plain http is dropped and recreated below as
                    // https, so the default entry always ends up secure; if it was the active
                    // entry, it stays active.
                    bool isDefaultServerActive = defaultServerElement?.Attribute(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME)?.Value == "true";
                    if (defaultServerElement !=null && defaultServerElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value == Uri.UriSchemeHttp)
                    {
                        defaultServerElement.Remove();

                        defaultServerElement = null;
                    }

                    if (defaultServerElement == null)
                    {
                        // The default is appended last with Add, whereas INI and user entries are
                        // inserted first with AddFirst.
                        defaultServerElement = new XElement(StringResource.RALMEVIK_SERVER_NODE_NAME);

                        defaultServerElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME, StringResource.RALMEVIK_DEFAULT_SERVER_ADDRESS);
                        defaultServerElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME, Uri.UriSchemeHttps);
                        // The new default is active when the list had no other servers, or when the
                        // default it replaces was active. Otherwise whichever entry is already
                        // active stays active.
                        defaultServerElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME, isDefaultServerActive || !serverAddresses.Any());

                        xmlDoc.Root.Add(defaultServerElement);

                        xmlDoc.Save(ralmevikServerAddressesFilePath);

                        serverAddresses = xmlDoc.Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME);
                    }
                    
                    // If no element is marked "true", the cache stays null and
                    // GetActiveServerAddress returns null. Every element must carry the active
                    // attribute, because Attribute returns null for a missing attribute and .Value
                    // would then throw.
                    activeServerXMLElement = serverAddresses.FirstOrDefault(x => x.Attribute(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME).Value == "true");
                }
            }

        }

        /// <summary>
        /// Merges the INI web-client URLs into the file. It returns null and leaves the file alone
        /// when the INI lookup gives null. Otherwise it returns the loaded document with the new
        /// entries added and saved.
        /// </summary>
        private static XDocument createRalmevikServerAddressesFromINIFile(string ralmevikServerAddressesFilePath)
        {
            XDocument xmlDoc = null;

            List<IniParser.Model.KeyData> webClientURLs = RalmevikINIFileUtils.GetWebClientURLs();

            if (webClientURLs != null)
            {
                xmlDoc = XDocument.Load(ralmevikServerAddressesFilePath);

                foreach (IniParser.Model.KeyData webClientURL in webClientURLs)
                {
                    // A relative or malformed value makes the Uri constructor throw
                    // UriFormatException. That exception escapes Init, so the static constructor
                    // fails.
                    Uri enterpriseWebUrl = new Uri(webClientURL.Value);

                    List<XElement> serverAddresses = xmlDoc.Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME).ToList();

                    string address = string.Format("{0}:{1}",enterpriseWebUrl.Host,enterpriseWebUrl.Port);

                    address = RemoveDefaultPortNumbers(enterpriseWebUrl.Scheme, address);

                    // A match needs both the address and the scheme, so the same host under the
                    // other scheme becomes a separate entry.
                    XElement serverElement = serverAddresses.FirstOrDefault(x => x.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value == address && x.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value == enterpriseWebUrl.Scheme);

                    if (serverElement == null)
                    {
                        serverElement = new XElement(StringResource.RALMEVIK_SERVER_NODE_NAME);

                        serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME, address);
                        serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME, enterpriseWebUrl.Scheme);
                        // The list is re-read on each pass, so only the first URL imported into an
                        // empty file is marked active.
                        serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME, !serverAddresses.Any());

                        // Each new entry goes to the top, so the last INI URL ends up first in the
                        // file.
                        xmlDoc.Root.AddFirst(serverElement);
                    }
                    else
                    {
                        if (serverElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value != enterpriseWebUrl.Scheme)
                        {
                            serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME, enterpriseWebUrl.Scheme);
                        }
                    }
                }

                // Saved once, after all URLs are merged.
                xmlDoc.Save(ralmevikServerAddressesFilePath);
            }

            return xmlDoc;
        }
        

        /// <summary>
        /// Takes either a full http/https URL or a bare host[:port], lowercased. It makes that
        /// entry the only active one, records the SaaS flag, updates the cache and returns the
        /// entry's URL. A missing or empty file is given the root node before loading.
        /// </summary>
        public static string AddOrUpdateServerAddress(string serverAddress, bool isSaaS)
        {
            XElement serverElement = null;

            serverAddress = serverAddress.ToLower();

            string protocol = Uri.UriSchemeHttps;

            Uri urlInfo;

            bool isURL = Uri.TryCreate(serverAddress, UriKind.Absolute, out urlInfo) && (urlInfo.Scheme == Uri.UriSchemeHttp || urlInfo.Scheme == Uri.UriSchemeHttps);

            if (isURL)
            {
                protocol = urlInfo.Scheme; 

                serverAddress = string.Format("{0}:{1}", urlInfo.Host, urlInfo.Port);
            }

            // A bare address keeps any port except ":443", since its protocol defaults to https.
            serverAddress = RemoveDefaultPortNumbers(protocol, serverAddress);

            string ralmevikServerAddressesFilePath = GetServerAddressesFilePath();

            if (!File.Exists(ralmevikServerAddressesFilePath) || new FileInfo(ralmevikServerAddressesFilePath).Length == 0)
            {
                File.WriteAllText(ralmevikServerAddressesFilePath, StringResource.RALMEVIK_SERVERS_ROOT_NODE);
            }

            XDocument xmlDoc = XDocument.Load(ralmevikServerAddressesFilePath);

            List<XElement> serverAddresses = xmlDoc.Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME).ToList();

            // Clears every active flag first, so the target entry is the only one left marked
            // active.
            serverAddresses.Where(x => x.Attribute(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME).Value == "true").ToList().ForEach(x => x.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME, false));

            // Matching is by address alone, unlike the INI import. A bare address therefore reuses
            // the stored protocol, because the protocol is only overwritten below when a full URL
            // was given.
            serverElement = serverAddresses.FirstOrDefault(x => x.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value == serverAddress);

            if (serverElement == null)
            {
                serverElement = new XElement(StringResource.RALMEVIK_SERVER_NODE_NAME);

                serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME, serverAddress);
                serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME, protocol);

                // New entries go to the top of the list.
                xmlDoc.Root.AddFirst(serverElement);
            }
            else
            {
                if (isURL && serverElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value != protocol)
                {
                    serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME, protocol);
                }
            }

            serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME, true);

            serverElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_IS_SAAS_ATTRIBUTE_NAME, isSaaS);

            xmlDoc.Save(ralmevikServerAddressesFilePath);

            // The cache now points into this freshly loaded document.
            activeServerXMLElement = serverElement;

            return GetServerURLFromElement(activeServerXMLElement);
        }

        /// <summary>
        /// Produces the string that GetServerAddressXMLElement and RemoveServerAddress compare
        /// against. Callers must pass URLs in this same URL_FORMAT shape for a lookup to match.
        /// </summary>
        public static string GetServerURLFromElement(XElement serverElement)
        {
            string serverAddress = serverElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value;

            string serverProtocol = serverElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value;

            serverAddress = RemoveDefaultPortNumbers(serverProtocol, serverAddress);

            return string.Format(URLResource.URL_FORMAT, serverProtocol, serverAddress).Trim();
        }

        /// <summary>
        /// The protocol is compared case-insensitively. Only a trailing ":443" with https or ":80"
        /// with http is removed, so "srv:443" under http is returned unchanged.
        /// </summary>
        public static string RemoveDefaultPortNumbers(string protocol, string address)
        {
            protocol = protocol.ToLower();

            if (protocol == Uri.UriSchemeHttps.ToLower() && address.EndsWith(":443"))
            {
                address = address.Replace(":443", string.Empty);
            }

            if (protocol == Uri.UriSchemeHttp.ToLower() && address.EndsWith(":80"))
            {
                address = address.Replace(":80", string.Empty);
            }

            return address;
        }

        private static string GetServerAddressesFilePath()
        {
            return Path.Combine(GetRalmevikAppDataFolderPath(), StringResource.APP_DATA_RALMEVIK_SERVER_ADDRESSES_FILE_NAME);
        }

        /// <summary>
        /// The folder is created on demand, so later file writes do not fail on a missing
        /// directory.
        /// </summary>
        private static string GetRalmevikAppDataFolderPath()
        {
            string ralmevikAppDataFolderPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringResource.RALMEVIK_FOLDER_NAME);

            if (!Directory.Exists(ralmevikAppDataFolderPath))
            {
                Directory.CreateDirectory(ralmevikAppDataFolderPath);
            }

            return ralmevikAppDataFolderPath;
        }

        /// <summary>
        /// Built with the base-URL format rather than URL_FORMAT and without stripping ports. It is
        /// null when there is no cached active entry.
        /// </summary>
        public static string GetActiveServerAddress()
        { 
            string serverURL = null;

            if(activeServerXMLElement != null)
            {
                string serverProtocol = activeServerXMLElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_URL_PROTOCOL_ATTRIBUTE_NAME).Value;

                string serverAddress = activeServerXMLElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_ADDRESS_ATTRIBUTE_NAME).Value;

                serverURL = string.Format(URLResource.RALMEVIK_BASE_URL_FORMAT, serverProtocol, serverAddress);
            }

            return serverURL;
        }

        /// <summary>
        /// Returns false when there is no active entry or the entry lacks the attribute, as INI and
        /// default entries do. Convert.ToBoolean accepts "true" or "false" in any case and throws
        /// FormatException on anything else.
        /// </summary>
        public static bool IsSaaS()
        {
            bool isSaaS = false;

            if (activeServerXMLElement != null && activeServerXMLElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_IS_SAAS_ATTRIBUTE_NAME) != null)
            {
                isSaaS = Convert.ToBoolean(activeServerXMLElement.Attribute(StringResource.RALMEVIK_SERVER_NODE_IS_SAAS_ATTRIBUTE_NAME).Value);
            }

            return isSaaS;
        }

        public static XElement GetActiveServerXMLElement()
        {
            return activeServerXMLElement;
        }

        /// <summary>
        /// Reads the file fresh on each call, so the returned elements belong to a new document and
        /// not to the cached one. Sorting by the attribute text descending puts "true" before
        /// "false". OrderByDescending is stable, so file order is kept otherwise.
        /// </summary>
        public static IList<XElement> GetAllServerAddresses()
        {
            return XDocument.Load(GetServerAddressesFilePath()).Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME).ToList().OrderByDescending(x => x.Attribute(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME).Value).ToList();
        }

        public static XElement GetServerAddressXMLElement(string serverAddress)
        {
            XElement serverXMLElement = null;       
            
            IList<XElement> allServerAddresses = GetAllServerAddresses();

            if (allServerAddresses.Any())
            {
                // Compared by the full formatted URL, not by the stored address.
                serverXMLElement = allServerAddresses.FirstOrDefault(x => GetServerURLFromElement(x) == serverAddress);
            }
                        
            return serverXMLElement;
        }

        /// <summary>
        /// Deletes the entry from a freshly loaded document and saves it. If the removed URL
        /// matches the cached active entry, the first remaining entry is promoted. When none
        /// remain, the cache is left null.
        /// </summary>
        public static void RemoveServerAddress(string serverAddress)
        {
            XElement serverElement = GetServerAddressXMLElement(serverAddress);

            if (serverElement != null)
            {
                // Captured before Remove, because a removed element no longer has a Document.
                XDocument document = serverElement.Document;

                serverElement.Remove();

                document.Save(GetServerAddressesFilePath());

                if (activeServerXMLElement != null && GetServerURLFromElement(activeServerXMLElement) == serverAddress)
                {
                    activeServerXMLElement = null;

                    IEnumerable<XElement> serverAddresses = document.Root.Elements(StringResource.RALMEVIK_SERVER_NODE_NAME);

                    if (serverAddresses.Any())
                    {
                        // When the active server is removed, the first remaining element becomes
                        // the active one, in the file too.
                        activeServerXMLElement = serverAddresses.FirstOrDefault();
                        activeServerXMLElement.SetAttributeValue(StringResource.RALMEVIK_SERVER_NODE_IS_ACTIVE_ATTRIBUTE_NAME, true);
                        document.Save(GetServerAddressesFilePath());
                    }
                }
            }
        }

        public static string CreateURL(string address){

            if (!string.IsNullOrEmpty(address))
            {
                address = address.ToLower().Trim() ;
                
                while (address.EndsWith("/"))
                {
                    address = address.Substring(0, address.Length - 1);
                }
                if (!address.StartsWith(Uri.UriSchemeHttp + "://") && !address.StartsWith(Uri.UriSchemeHttps + "://"))
                {
                    address = "https://" + address;
                }
            }

            return address;
            

        }

        public static string CreateRalmevikServerURL(string serverUrl)
        {
            serverUrl = CreateURL(serverUrl);
            serverUrl = serverUrl.Contains("tansaclient") ? serverUrl + "/" : serverUrl + "/tansaclient/";
            return serverUrl;
        }

        public static string validateClientByIp()
        {
            string ralmevikRootServer = CreateURL("cloud.vendor.example");
            string ralmevikServerUrl = string.Empty;

            try
            {
                string url = ralmevikRootServer + "/rest/serverAddress?validateUsingIp=true&UUID=" + new DateTime().ToLocalTime() + appManager.GetPlatformParentAppAndExtensionInfoQueryString();

                // GetResponse throws WebException for error status codes, which the catch below
                // logs.
                HttpWebResponse response = (HttpWebResponse)WebRequest.Create(url).GetResponse();

                if (response != null && response.ResponseUri != null)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string locationResult = reader.ReadToEnd();

                        if (!string.IsNullOrEmpty(locationResult) && !locationResult.Equals("{}"))
                        {
                            var activeServerAndCompanyInfo = JObject.Parse(locationResult);

                            // The reply must have "serverAddress" and "licenseKey". A missing key
                            // gives a null token, whose ToString throws into the catch. The URL is
                            // assigned before registering, so it is still returned if the later
                            // calls fail.
                            ralmevikServerUrl = CreateRalmevikServerURL(activeServerAndCompanyInfo["serverAddress"].ToString());
                            AddOrUpdateServerAddress(activeServerAndCompanyInfo["serverAddress"].ToString(), true);
                            RalmevikUserCompanyDetailsUtils.AddOrUpdateCompanyDetails(activeServerAndCompanyInfo["licenseKey"].ToString(), null, null);
                        }

                    }
                }
            }catch(Exception ex)
            {
                logger.Error("RalmevikServerAddressUtils.validateClientByIp() "+ex);
            }

            return ralmevikServerUrl;
        }
    }
}
