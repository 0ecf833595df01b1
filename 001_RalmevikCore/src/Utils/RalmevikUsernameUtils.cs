/*
 * Tracks the user's display name in a text file in the roaming application data folder, and makes
 * sure a persistent per-user identifier exists in application settings. Looking up the file path
 * also creates the folder and, when the file is missing or empty, fills it with the Windows logon
 * name, so the name read at first use defaults to that logon name. Saving a new name rewrites the
 * file and the cached value together.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Ralmevik.Core;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Properties;
using Ralmevik.Core.Utils;
using static Ralmevik.Core.Utils.UserErrorMessageUtils;

namespace Ralmevik.Core.Utils
{
    public static class RalmevikUsernameUtils
    {
        private static ApplicationManager appManager;
        private static string ralmevikUserName;

        static RalmevikUsernameUtils()
        {
            appManager = ApplicationManager.GetInstance();
            Init();
        }

        private static void Init()
        {
            if (string.IsNullOrEmpty(ralmevikUserName))
            {
                string ralmevikUserNameFilePath = GetRalmevikUsernameFilePath();
                if (File.Exists(ralmevikUserNameFilePath))
                {
                    ralmevikUserName = File.ReadAllText(ralmevikUserNameFilePath).Trim();
                }
            }

            // The identifier is generated once and saved, so later runs reuse the same value.
            if (string.IsNullOrEmpty(Settings.Default.userGuid))
            {
                Settings.Default.userGuid = GetBase64Guid();
                Settings.Default.Save();
            }
        }

        public static string GetBase64Guid()
        {
            // A Guid is 16 bytes, which Base64 encodes as 24 characters ending in two padding
            // characters; removing them leaves 22.
            string base64Guid = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            // Remove both padding characters "==""
            string base64GuidWithoutPadding = base64Guid.Remove(base64Guid.Length - 2);

            string safeBase64Guid = base64GuidWithoutPadding.Replace("_", "/").Replace("-", "9").Replace(" ", "9");

            return safeBase64Guid;
        }

        public static string GetUserGuid()
        {
            // Base64 output can contain "+", which stays in the saved setting and is swapped for
            // "9" here on each read.
            return Settings.Default.userGuid.Replace("+", "9");
        }

        public static void AddOrUpdateRalmevikUserName(string userName)
        {
            File.WriteAllText(GetRalmevikUsernameFilePath(), userName);
            ralmevikUserName = userName;
        }

        private static string GetRalmevikUsernameFilePath()
        {
            string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string folderPath = Path.Combine(rootPath, Resources.StringResource.RALMEVIK_FOLDER_NAME);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            string filePath = Path.Combine(folderPath, Resources.StringResource.APP_DATA_RALMEVIK_USER_NAME_FILE_NAME);
            if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
            {
                File.WriteAllText(filePath, GetWindowsLogonUserName());
            }
            return filePath;
        }

        public static string GetRalmevikUserName()
        {
            return ralmevikUserName;
        }

        public static string GetWindowsLogonUserName()
        {
            string userName = WindowsIdentity.GetCurrent().Name;
            if (userName.Contains("\\"))
            {
                int index = userName.IndexOf("\\");
                userName = userName.Substring(index + 1);
            }
            return userName;
        }
    }
}
