/*
 * Resolves the folder each log kind writes to, all beneath a settable base path, using
 * OSInfo.GetFolderPath to join each folder name.
 */
using System;

namespace Common.Logging
{
	///<exclude/> 
	public static class LogFolder
	{
		private static string s_BasePath;

		public static string BasePath
		{
			get
			{
				// Setting null or empty brings back the default: a "Logs" folder under the user's
				// personal folder, rebuilt on every read rather than stored.
				if (string.IsNullOrEmpty(s_BasePath))
				{
					return OSInfo.GetFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Logs");
				}
				return s_BasePath;
			}
			set { s_BasePath = value; }
		}

		public static string Event
		{
			get { return OSInfo.GetFolderPath(BasePath, "Event"); }
		}

		public static string Maintenance
		{
            get { return OSInfo.GetFolderPath(BasePath, "Maintenance"); }
		}

		public static string Operational
		{
            get { return OSInfo.GetFolderPath(BasePath, "Operational"); }
		}

        public static string Security
        {
            get { return OSInfo.GetFolderPath(BasePath, "Security"); }
        }

        public static string Engineering
        {
            get { return OSInfo.GetFolderPath(BasePath, "Engineering"); }
        }

        public static string PiBoard
        {
            get { return OSInfo.GetFolderPath(BasePath, "Pib"); }
        }

        /// <summary>
        /// FTP uses the base folder itself, with no subfolder.
        /// </summary>
        public static string Ftp
        {
            get { return BasePath; }
        }

        public static string Report
        {
            // Reports ignore BasePath and always sit under the personal folder.
            get { return OSInfo.GetFolderPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Reports"); }
        }
	}
}
