/*
 * Reads a machine-wide INI file under the common application data folder once, when the class is
 * first used, and answers license-key and web-client URL lookups from that parsed data. If the
 * file is absent, data stays null and both lookups fall back: the license key comes from the
 * per-user company details store, and the URL list is empty.
 */
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using static System.Environment;

namespace Ralmevik.Core.Utils
{
    public class RalmevikINIFileUtils
    {
        /// <summary>
        /// Null when the INI file did not exist at first use; the file is not read again
        /// afterwards.
        /// </summary>
        private static IniData data;
        private const string WEB_CLIENT_SECTION_NAME = "WebClient";
        private const string LICENSE_SECTION_NAME = "License";

        static RalmevikINIFileUtils()
        {
            Parse();
        }

        private static void Parse()
        {
            string ralmevikINIFilePath = GetRalmevikINIFilePath();

            if (File.Exists(ralmevikINIFilePath))
            {
                FileIniDataParser iniParser = new FileIniDataParser();
                data = iniParser.ReadFile(ralmevikINIFilePath);
            }
        }

        public static string GetLicenseKey()
        {
            string licenseKey = string.Empty;
            if (data != null)
            {
                KeyDataCollection licenseSection = data[LICENSE_SECTION_NAME];
                if (licenseSection != null)
                {
                    // Key name matching ignores case, so "Key" or "KEY" also match;
                    // SingleOrDefault throws if the section holds more than one such key.
                    KeyData licenseKeyData = licenseSection.SingleOrDefault(x => (x.KeyName.ToLower() == "key"));
                    if (licenseKeyData != null)
                    {
                        licenseKey = licenseKeyData.Value;
                    }
                }
            }

            // check if user added the license key
            if (string.IsNullOrEmpty(licenseKey))
            {
                // get licensekey from user added settings
                licenseKey = RalmevikUserCompanyDetailsUtils.GetLicenseKey();
            }
            return licenseKey;
        }

        public static List<KeyData> GetWebClientURLs()
        {
            List<KeyData> webClientURLs = new List<KeyData>();
            if (data != null)
            {
                KeyDataCollection webClientSection = data[WEB_CLIENT_SECTION_NAME];
                if (webClientSection != null)
                {
                    // Prefix match is case-sensitive, so keys such as url1 or urlBackup are
                    // returned with their values, while "URL1" is not.
                    webClientURLs = webClientSection.Where(x => x.KeyName.StartsWith("url")).ToList();
                }
            }
            return webClientURLs;
        }

        private static string GetRalmevikINIFilePath()
        {
            String rootPath = GetFolderPath(SpecialFolder.CommonApplicationData);
            return Path.Combine(rootPath, Resources.StringResource.RALMEVIK_FOLDER_NAME, Resources.StringResource.RALMEVIK_INI_FILE_NAME);
        }
    }
}
