/*
 * Lists the files directly inside a folder, ordered oldest to newest by UTC creation time, and
 * picks the last one as the current log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Common.Logging
{
    ///<exclude/> 
    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public static class LogFileInfo
    {
        private class FileInfoComparer : IComparer<FileInfo>
        {
            public int Compare(FileInfo x, FileInfo y)
            {
                // Files with equal creation times have no fixed relative order, because Array.Sort
                // is not stable.
                return DateTime.Compare(x.CreationTimeUtc, y.CreationTimeUtc);
            }
        }

        /// <summary>
        /// Matches every file, whatever its extension, not only .log files.
        /// </summary>
        private const string LogFileSearchPattern = "*.*";

        public static FileInfo GetCurrent(string path)
        {
            FileInfo[] files = GetFiles(path);
            if (files.Length > 0)
            {
                return files[files.Length - 1];
            }

            // An empty folder yields null; a missing folder makes DirectoryInfo.GetFiles throw
            // instead.
            return null;
        }

        public static FileInfo[] GetFiles(string path)
        {
            FileInfoComparer comparer = new FileInfoComparer();
            DirectoryInfo dir = new DirectoryInfo(path);
            
            FileInfo[] files = dir.GetFiles(LogFileSearchPattern, SearchOption.TopDirectoryOnly);

            Array.Sort<FileInfo>(files, comparer);

            return files;
        }
    }
}
