namespace Common
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Logging;

    /// <summary>
    /// Class to represent an INI file.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class.
        /// </summary>
        /// <param name="fullPathAndFileName">Full path and file name.</param>
        public IniFile(string fullPathAndFileName)
        {
            this.FileName = fullPathAndFileName;
        }

        /// <summary>
        /// Gets the path and filename of the INI path.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// This routine retrieves a string from the INI file.
        /// </summary>
        /// <param name="category">The name of the section.</param>
        /// <param name="key">The name of the key.</param>
        /// <param name="defaultValue">A default value to use if the string is not found in the INI file.</param>
        /// <returns>The retrieved string.</returns>
        public string GetIniFileString(string category, string key, string defaultValue)
        {
            // The buffer holds 1024 characters and the call writes into this string in place.
            string returnString = new string(' ', 1024);

            int copiedCharacters = NativeMethods.GetPrivateProfileString(category, key, defaultValue, returnString, 1024, this.FileName);

            // A return of nSize - 1 means the value was cut short to fit the buffer.
            if (copiedCharacters == (1024 - 1))
            {
                EngineeringLog.LogEvent(LogManager.Severity.Info, "Return string is too small to get value from INI file.");
            }

            // Keeps only the text before the first null, dropping the padding spaces after it.
            return returnString.Split('\0')[0];
        }

        /// <summary>
        /// Get the list of keys in the category.
        /// </summary>
        /// <param name="category">String containing section name.</param>
        /// <returns>A list of the keys in the category.</returns>
        public IList<string> GetKeys(string category)
        {
            string returnString = new string(' ', 32768);
            // A null key asks for every key in the section, each ending in a null, with a second
            // null after the last.
            int copiedCharacters = NativeMethods.GetPrivateProfileString(category, null, null, returnString, 32768, this.FileName);

            // For lists, a cut-short result is shown by a return of nSize - 2.
            if (copiedCharacters == (32768 - 2))
            {
                EngineeringLog.LogEvent(LogManager.Severity.Info, "Return string is too small to get all INI keys.");
            }

            List<string> returnValue = new List<string>(returnString.Split('\0'));
            if (returnValue.Count >= 2)
            {
                // Removes the two trailing pieces left by the double null terminator.
                returnValue.RemoveRange(returnValue.Count - 2, 2);
            }

            return returnValue;
        }
        
        /// <summary>
        /// Get the list of categories in the file.
        /// </summary>
        /// <returns>A list of the categories in the file.</returns>
        public IList<string> GetCategories()
        {
            string returnString = new string(' ', 65536);
            // A null section asks for every section name in the file.
            int copiedCharacters = NativeMethods.GetPrivateProfileString(null, null, null, returnString, 65536, this.FileName);

            if (copiedCharacters == (65536 - 2))
            {
                EngineeringLog.LogEvent(LogManager.Severity.Info, "Return string is too small to get all INI categories.");
            }

            List<string> returnValue = new List<string>(returnString.Split('\0'));
            if (returnValue.Count >= 2)
            {
                // Removes the two trailing pieces left by the double null terminator.
                returnValue.RemoveRange(returnValue.Count - 2, 2);
            }

            return returnValue;
        }

        /// <summary>
        /// Copies a string to the INI file.
        /// </summary>
        /// <param name="category">The name of the section.</param>
        /// <param name="key">The name of the key.</param>
        /// <param name="value">A null-terminated string to be written to the file.</param>
        /// <returns>Nonzero on success, zero on failure.</returns>
        public int WriteIniFileString(string category, string key, string value)
        {
            // Throws NullReferenceException on a null value, so this method cannot be used to
            // delete a key.
            return NativeMethods.WritePrivateProfileString(category, key, value.Trim(), this.FileName);
        }

        /// <summary>
        /// Class to hold all NativeMethdos.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Retrieves a string from the INI file, returning length of characters written into the buffer.
            /// </summary>
            /// <param name="lpAppName">
            /// Section name containing the key name. If this parameter is null, then the lpReturnedString buffer 
            /// receives the list of all section names in the ini file.
            /// </param>
            /// <param name="lpKeyName">
            /// Key whose associated string is to be retrieved. If this parameter is null, then all key names in 
            /// the section specified by the lpAppName parameter are copied to the buffer specified by the 
            /// lpReturnedString parameter.
            /// </param>
            /// <param name="lpDefault">
            /// Default string. If the lpKeyName key cannot be found in the .ini file, 
            /// GetPrivateProfileString copies the default string to the lpReturnedString buffer. 
            /// If this parameter is NULL, the default is an empty string, "".
            /// </param>
            /// <param name="lpReturnString">Pointer to the buffer that receives the retrieved string.</param>
            /// <param name="nSize">Size of result buffer.</param>
            /// <param name="lpFilename">Path to the .INI file.</param>
            /// <returns>The number of characters copied to the buffer, not including the terminating null character.</returns>
            [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int GetPrivateProfileString(
                string lpAppName,
                string lpKeyName,
                string lpDefault,
                string lpReturnString,
                int nSize,
                string lpFilename);

            /// <summary>
            /// Copies a string into the specified section of an initialization file.
            /// </summary>
            /// <param name="lpAppName">Section name.</param>
            /// <param name="lpKeyName">Key name.</param>
            /// <param name="lpString">A null-terminated string to be written to the file.</param>
            /// <param name="lpFilename">The name of the initialization file.</param>
            /// <returns>
            /// If the function successfully copies the string to the initialization file, 
            /// the return value is nonzero. If the function fails, or if it flushes the file's contents, 
            /// the return value is zero. 
            /// </returns>
            [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern int WritePrivateProfileString(
                string lpAppName,
                string lpKeyName,
                string lpString,
                string lpFilename);
        }
    }
}
