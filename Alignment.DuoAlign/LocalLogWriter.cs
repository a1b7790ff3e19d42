/*
 * Appends every message raised on a log provider's four event channels to a CSV file in a shared
 * documents folder, one timestamped line per message. The file name is fixed when the writer is
 * built, so all lines from one writer go to one file. The enable check runs on every write, so
 * turning logging off or on takes effect at the next message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace Alignment.DuoAlign
{
    public class LocalLogWriter
    {
        private Func<bool> loadIsEnabled;
        private string fullPath;
        private readonly object mutex = new object();

        public LocalLogWriter(Func<bool> loadIsEnabled, ILogProvider logProvider)
        {
            if (null == logProvider) { throw new ArgumentNullException("logProvider"); }

            this.loadIsEnabled = loadIsEnabled;
            // The file name takes the form "yyyy-MM-dd HH-mm-ss UTC.csv", stamped with the time
            // the writer was built.
            this.fullPath = Path.Combine(FolderPath, UtcNow + ".csv");

            logProvider.ErrorEvent += (s, e) => Write(e.Arg);
            logProvider.AlignmentEvent += (s, e) => Write(e.Arg);
            logProvider.CameraEvent += (s, e) => Write(e.Arg);
            logProvider.ProjectorEvent += (s, e) => Write(e.Arg);
        }

        public static string FolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "DuoAlign Logs");
            }
        }

        private void Write(string message)
        {
            if (this.loadIsEnabled())
            {
                // Recreated on each write so logging still works if the folder is deleted while
                // the tool runs.
                // Events come from several threads; one append at a time keeps them from
                // colliding on the file.
                lock (this.mutex)
                {
                    Directory.CreateDirectory(FolderPath);
                    File.AppendAllLines(this.fullPath, new string[] { UtcNow + "," + message });
                }
            }
        }

        /// <summary>
        /// Hyphens replace colons in the time, so the same text works both as a file name and as
        /// the first CSV column.
        /// </summary>
        private static string UtcNow
        {
            get
            {
                return DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + " UTC";
            }
        }
    }
}
