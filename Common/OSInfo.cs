using System;
using System.IO;
using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// Facts about the operating system that the library adapts to.
    /// </summary>
    public static class OSInfo
    {
        /// <summary>
        /// The console writer keeps every entry, so its filter is empty.
        /// </summary>
        public static string ConsoleWriterFilter
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// True on Windows XP Embedded, whose product suite names EmbeddedNT.
        /// </summary>
        public static bool IsXPEmbedded()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major != 5)
            {
                return false;
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
            {
                string[] suites = (key == null) ? null : key.GetValue("ProductSuite") as string[];
                return (suites != null) && (Array.IndexOf(suites, "EmbeddedNT") >= 0);
            }
        }

        /// <summary>
        /// Joins the sub folder to the base path and creates it if it does not exist yet.
        /// </summary>
        public static string GetFolderPath(string basePath, string subFolder)
        {
            string path = Path.Combine(basePath, subFolder);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
