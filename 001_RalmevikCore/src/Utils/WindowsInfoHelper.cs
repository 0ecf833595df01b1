/*
 * Describes the running Windows version as text by mapping the OS build number to a release name,
 * reading the edition from the registry, and joining the two.
 */
using System;
using Microsoft.Win32;

namespace Ralmevik.Core.Utils
{
    public static class WindowsInfoHelper
    {
        public static string GetWindowsReleaseName()
        {
            var version = Environment.OSVersion.Version;
            
            // Windows 10/11 version mapping based on build numbers
            if (version.Major == 10)
            {
                // Checks run from the newest build threshold down and the first match wins. For
                // example, build 22631 fails the 26200 and 26100 checks and returns the 23H2 name,
                // while any build below 22000 counts as Windows 10.
                if (version.Build >= 26200) return "Windows 11 2025 Update (25H2)";
                if (version.Build >= 26100) return "Windows 11 2024 Update (24H2)";
                if (version.Build >= 22631) return "Windows 11 2023 Update (23H2)";
                if (version.Build >= 22621) return "Windows 11 2022 Update (22H2)";
                if (version.Build >= 22000) return "Windows 11 (Original Release)";
                return "Windows 10";
            }
            
            return "Unknown Windows Version";
        }

        public static string GetWindowsEdition()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // A missing key or value gives the fallback text, as does any exception caught
                    // below.
                    return key?.GetValue("EditionID")?.ToString() ?? "Unknown Edition";
                }
            }
            catch
            {
                return "Unknown Edition";
            }
        }

        public static string GetFullWindowsName()
        {
            var releaseName = GetWindowsReleaseName();
            var edition = GetWindowsEdition();
            return $"{releaseName} {edition}";
        }
    }
} 
