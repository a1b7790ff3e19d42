/*
 * Reads and writes key=value lines in DuoAlign.ini under the common application data folder. Load
 * scans every line, splits it at the first '=', and returns the value of the last line whose key
 * matches exactly. An IOException while reading counts as not found. Save replaces the first
 * matching line and rewrites the whole file, or appends a new line when nothing matches or the
 * file does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// This class loads and saves the settings for Duo-Align to an INI file.
    /// </summary>
    static class SettingsStore
    {
        private const char delimiter = '=';

        public static bool Load(out string output, string key)
        {
            // Output stays empty and the result false unless some line's key matches; the flag
            // reports a match, not merely that the file opened.
            output = "";
            var wasAbleToOpenFile = false;

            try
            {
                foreach (var line in File.ReadLines(FullPath))
                {
                    if (line.Contains(delimiter))
                    {
                        var index = line.IndexOf(delimiter);
                        var readKey = line.Substring(0, index);

                        if (key == readKey)
                        {
                            // Only the first '=' splits the line, so values may themselves contain
                            // '='.
                            output = line.Substring(index + 1);
                            wasAbleToOpenFile = true;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }

            return wasAbleToOpenFile;
        }

        public static void Save(string key, string value)
        {
            // Creating the folder first lets the append below succeed on the very first save.
            Directory.CreateDirectory(FolderPath);
            var outputLine = key + delimiter + value;

            if (File.Exists(FullPath))
            {
                // Re-write the file, replacing target key if it exists.
                var outputList = File.ReadAllLines(FullPath);
                for (var i = 0; i < outputList.Count(); ++i)
                {
                    if (outputList[i].Contains(delimiter))
                    {
                        var firstDelimiter = outputList[i].IndexOf(delimiter);
                        var currentKey = outputList[i].Substring(0, firstDelimiter);

                        if (key == currentKey)
                        {
                            // The file is deleted and written back in full, keeping every other
                            // line in its original order.
                            outputList[i] = outputLine;

                            File.Delete(FullPath);
                            File.WriteAllLines(FullPath, outputList);

                            return;
                        }
                    }
                }
            }

            // Add the key to the bottom of the file.
            var outputEnumerable = new LinkedList<string>();
            outputEnumerable.AddLast(outputLine);
            File.AppendAllLines(FullPath, outputEnumerable);
        }

        private static string FullPath
        {
            get
            {
                return Path.Combine(FolderPath, "DuoAlign.ini");
            }
        }

        private static string FolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenrolio");
            }
        }
    }
}
