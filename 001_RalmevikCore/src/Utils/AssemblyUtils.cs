/*
 * Finds the running assembly's folder from the file URI in CodeBase and opens streams over its
 * embedded resources, giving null for an unknown name.
 */
using System;
using System.IO;
using System.Reflection;

namespace Ralmevik.Core.Utils
{
    public class AssemblyUtils
    {
        public static string GetExecutingAssemblyPath()
        {
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            // Turns "%20" back into a space.
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }

        public static Stream GetResourceStream(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceStream(resourceName);
        }
    }
}
