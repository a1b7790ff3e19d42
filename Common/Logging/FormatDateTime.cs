/*
 * Converts timestamps between the text stored in log entries and the compact digits used in log
 * file names, always with the invariant culture so the output does not depend on the machine's
 * locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Common.Logging
{
    /// <summary>
    /// Format the DateTime to match the NISTSP800-92 file naming convention
    /// </summary>
	///<exclude/> 
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
    public static class FormatDateTime
    {
        public static string AsLogEntry(DateTime dateTime)
        {
            // Uses a 24-hour clock with seven fractional-second digits, for example "yyyy-MM-dd
            // HH:mm:ss" followed by ".fffffff".
            return dateTime.ToString(@"yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
        }

        internal static string AsFileName(DateTime dateTime)
        {
            // Produces fourteen digits to whole seconds, with no separators.
            return dateTime.ToString(@"yyyyMMddHHmmss", CultureInfo.InvariantCulture); 
        }

        internal static string ToFileName(string dateTimeString)
        {
            List<char> invalidCharacters = new List<char>(Path.GetInvalidPathChars());
            invalidCharacters.AddRange(Path.GetInvalidFileNameChars());
            invalidCharacters.Add(' ');
            invalidCharacters.Add('-');

            // Everything from the last '.' is dropped, which removes the fractional seconds; with
            // no '.', the whole string is kept.
            int iEnd = dateTimeString.LastIndexOf('.');

            if (iEnd < 0)
            {
                iEnd = dateTimeString.Length;
            }

            StringBuilder fileName = new StringBuilder(dateTimeString.Substring(0, iEnd));
            // Walks backwards so that removing a character never shifts the ones still to be
            // checked. On Windows, where ':' is invalid in file names, an AsLogEntry string ends
            // up as the same fourteen digits that AsFileName gives.
            for (int i = fileName.Length - 1; i >= 0; --i)
            {
                if (invalidCharacters.Contains(fileName[i]))
                    fileName.Remove(i, 1);
            }

            return fileName.ToString();
        }

        internal static DateTime Parse(string dateTimeString)
        {
            return DateTime.Parse(dateTimeString, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
        }
    }
}
