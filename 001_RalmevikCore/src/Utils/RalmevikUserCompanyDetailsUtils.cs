/*
 * Keeps the user's license key, email and company name in a JSON file in the roaming application
 * data folder, loading it once into a static object when the class is first used. A missing file
 * is first created from a blank record seeded with the INI license key and then read back like any
 * existing file. Updates replace all three fields together and rewrite the file immediately, and
 * the getters return only the in-memory copy.
 */
using log4net;
using System;
using System.IO;
using System.Security.Principal;
using Ralmevik.Core;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using static Ralmevik.Core.Utils.UserErrorMessageUtils;

namespace Ralmevik.Core.Utils
{
    public static class RalmevikUserCompanyDetailsUtils
    {
        private static ApplicationManager appManager;
        private static CompanyDetails companyDetails { get; set; }

        static RalmevikUserCompanyDetailsUtils()
        {
            appManager = ApplicationManager.GetInstance();
            Init();
        }

        private static void Init()
        {
            if (companyDetails == null)
            {
                string ralmevikUserNameFilePath = GetRalmevikUsernameFilePath();
                if (!File.Exists(ralmevikUserNameFilePath))
                {
                    // This blank object must exist before AddOrUpdateCompanyDetails, which writes
                    // into it; the deserialized copy read below then replaces it.
                    companyDetails = new CompanyDetails();
                    string licenseKey = RalmevikINIFileUtils.GetLicenseKey();
                    AddOrUpdateCompanyDetails(licenseKey, null, null);
                }

                using (StreamReader r = new StreamReader(ralmevikUserNameFilePath))
                {
                    string companyDetailsJsonString = r.ReadToEnd();
                    companyDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<CompanyDetails>(companyDetailsJsonString);
                }
            }
        }

        public static void AddOrUpdateCompanyDetails(string licenseKeyToAdd, string emailId, string companyName)
        {
            // All three fields are overwritten, so a null argument clears a stored value rather
            // than keeping it.
            companyDetails.email = emailId;
            companyDetails.licenseKey = licenseKeyToAdd;
            companyDetails.companyName = companyName;

            string companyDetailsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(companyDetails);
            File.WriteAllText(GetRalmevikUsernameFilePath(), companyDetailsJsonString);
        }

        private static string GetRalmevikUsernameFilePath()
        {
            string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string folderPath = Path.Combine(rootPath, Resources.StringResource.RALMEVIK_FOLDER_NAME);
            // Creates the folder on demand so the File.WriteAllText and StreamReader calls find an
            // existing directory.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            folderPath = Path.Combine(folderPath, Resources.StringResource.APP_DATA_RALMEVIK_USER_COMPANY_DETAILS_FILE_NAME);
            return folderPath;
        }

        public static string GetLicenseKey()
        {
            return companyDetails.licenseKey;
        }

        public static string GetEmailid()
        {
            return companyDetails.email;
        }

        public static string GetCompanyName()
        {
            return companyDetails.companyName;
        }
    }
}
