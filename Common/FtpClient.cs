namespace Common
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Common.Logging;

    /// <summary>
    /// FTP Client class.
    /// </summary>
    public class FtpClient
    {
        /// <summary>
        /// Ftp server address.
        /// </summary>
        private Uri m_FtpAddress;

        /// <summary>
        /// Ftp port.
        /// </summary>
        private int m_iPort = 21;

        /// <summary>
        /// User name.
        /// </summary>
        private string m_UserName = string.Empty;

        /// <summary>
        /// Password.
        /// </summary>
        private string m_Password = string.Empty;

        /// <summary>
        /// Amount of bytes sent.
        /// </summary>
        private long m_iBytesSent = 0;

        /// <summary>
        /// Amount of total bytes to send.
        /// </summary>
        private long m_iTotalBytesToSend = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpClient"/> class.
        /// </summary>
        /// <param name="ftpAddress">Ftp address.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        public FtpClient(string ftpAddress, string userName, string password)
        {
            // Keeps the field's starting port, so a bare address uses port 21.
            Initialize(ftpAddress, userName, password, this.m_iPort);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpClient"/> class.
        /// </summary>
        /// <param name="ftpAddress">Ftp address.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="port">Port.</param>
        public FtpClient(string ftpAddress, string userName, string password, int port)
        {
            Initialize(ftpAddress, userName, password, port);
        }

        /// <summary>
        /// Upload progress changed delegate.
        /// </summary>
        /// <param name="bytesSent">The amount of bytes that have been sent.</param>
        /// <param name="bytesTotal">The total amount of bytes.</param>
        public delegate void UploadProgressChanged(long bytesSent, long bytesTotal);

        /// <summary>
        /// Event raised when upload progress has been changed.
        /// </summary>
        public event UploadProgressChanged OnUploadProgressChanged;

        /// <summary>
        /// Upload complete delegate.
        /// </summary>
        public delegate void UploadComplete();

        /// <summary>
        /// Initialize the ftpclient.
        /// </summary>
        /// <param name="ftpAddress">Ftp address.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="port">Port.</param>
        public void Initialize(string ftpAddress, string userName, string password, int port)
        {
            // Throws UriFormatException for a null or malformed address, before any credentials
            // are stored.
            m_FtpAddress = new Uri(ftpAddress);
            m_UserName = userName;
            m_Password = password;
            // Requests use this port when the address names none of its own.
            m_iPort = port;
        }

        /// <summary>
        /// List a directory.
        /// </summary>
        /// <param name="baseDirectory">Base directory.</param>
        /// <returns>Array of strings.</returns>
        public string[] ListDirectory(string baseDirectory)
        {
            // A null or empty directory lists the configured base address.
            FtpWebRequest ftpRequest = CreateFtpRequest(WebRequestMethods.Ftp.ListDirectory, baseDirectory);
            string response = GetFtpStringResponse(ftpRequest);

            // Each name in the listing is one line, ended by CR LF or LF alone; blank lines are
            // dropped, so an empty listing gives an empty array.
            return response.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Create a new directory.
        /// </summary>
        /// <param name="directoryName">Directory name.</param>
        /// <returns>True means success.</returns>
        public bool CreateDirectory(string directoryName)
        {
            bool retVal = false;

            // Just try to create a new dir. Will fail if it already exists.
            FtpWebRequest ftpRequest = CreateFtpRequest(WebRequestMethods.Ftp.MakeDirectory, "/" + directoryName);

            // The server refuses a directory that already exists, which GetResponse throws as a
            // WebException; it is reported as a false return.
            try
            {
                retVal = GetFtpResponse(ftpRequest);
            }
            catch (WebException)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Delete a file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <returns>True means success.</returns>
        public bool DeleteFile(string fileName)
        {
            FtpWebRequest ftpRequest = CreateFtpRequest(WebRequestMethods.Ftp.DeleteFile, "/" + fileName);
            return GetFtpResponse(ftpRequest);
        }

        /// <summary>
        /// Delete a directory.
        /// </summary>
        /// <param name="directoryName">Director name.</param>
        /// <returns>True means success.</returns>
        public bool DeleteDirectory(string directoryName)
        {
            FtpWebRequest ftpRequest = CreateFtpRequest(WebRequestMethods.Ftp.RemoveDirectory, "/" + directoryName);
            return GetFtpResponse(ftpRequest);
        }

        /// <summary>
        /// Download a file.
        /// </summary>
        /// <remarks>
        /// This call is synchronous.
        /// </remarks>
        /// <param name="serverUri">Server URI.</param>
        /// <param name="localFileName">Local file name.</param>
        public void DownloadFile(Uri serverUri, string localFileName)
        {
            // Issue FTP request
            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(serverUri);
            // Built directly from serverUri, so the configured base address is ignored here.
            ftpRequest.Credentials = new NetworkCredential(this.m_UserName, this.m_Password);

            // Explicitly define the method so we can change the passive FTP mode.
            // XP Embedded systems often block passive FTP, so standard FTP is used there.
            ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;

            // UsePassive is set explicitly on every path except a loopback host, which keeps the
            // FtpWebRequest default.
            if (OSInfo.IsXPEmbedded())
            {
                ftpRequest.UsePassive = false;
            }
            else
            {
                // Check to see if the loopback address is being used.
                IPHostEntry hostEntry;

                try
                {
                    // Only the first resolved address is tested for loopback.
                    hostEntry = Dns.GetHostEntry(serverUri.Host);

                    if (hostEntry.AddressList.Length == 0
                        || !IPAddress.Loopback.Equals(hostEntry.AddressList[0]))
                    {
                        ftpRequest.UsePassive = true;
                    }
                }
                catch (SocketException)
                {
                    // Host lookup failed; fall back to passive FTP.
                    ftpRequest.UsePassive = true;
                }
            }

            ServicePoint sp = ftpRequest.ServicePoint;
            // One connection per service point, so requests to the same server are serialised.
            sp.ConnectionLimit = 1;

            using (FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse())
            {
                Stream responseStream = response.GetResponseStream();

                if (responseStream != null)
                {
                    using (BinaryReader inStream = new BinaryReader(responseStream))
                    {
                        // Download the file
                        using (FileStream outStream = File.Open(localFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            using (BinaryWriter writer = new BinaryWriter(outStream))
                            {
                                // Buffer for the downloaded data
                                byte[] buffer = new byte[65536];

                                // A read of zero bytes marks the end of the server stream.
                                int readBytes = inStream.Read(buffer, 0, buffer.Length);
                                while (readBytes > 0)
                                {
                                    writer.Write(buffer, 0, readBytes);
                                    readBytes = inStream.Read(buffer, 0, buffer.Length);
                                }

                                writer.Close();
                            }

                            outStream.Close();
                        }

                        inStream.Close();
                    }
                }

                response.Close();
            }
        }

        /// <summary>
        /// Upload a file.
        /// </summary>
        /// <param name="localFileName">Local file name.</param>
        /// <param name="ftpFileName">FTP file name.</param>
        /// <returns>True means success.</returns>
        public bool UploadFile(string localFileName, string ftpFileName)
        {
            // The leading slash makes the name resolve from the root of the server, not relative
            // to the base address path.
            FtpWebRequest ftpRequest = CreateFtpRequest(WebRequestMethods.Ftp.UploadFile, "/" + ftpFileName);
            ftpRequest.UseBinary = true;

            using (FileStream inStream = File.Open(localFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Buffer for the uploaded data
                byte[] buffer = new byte[65536];
                // ContentLength is taken from the whole local file before any data is sent.
                ftpRequest.ContentLength = inStream.Length;

                using (Stream outStream = ftpRequest.GetRequestStream())
                {
                    int readBytes;
                    do
                    {
                        readBytes = inStream.Read(buffer, 0, buffer.Length);
                        outStream.Write(buffer, 0, readBytes);

                        // Adds to a total kept across calls; UploadAllFilesInDirectory resets it
                        // to zero first.
                        this.m_iBytesSent += readBytes;

                        // Progress is raised once per buffer, so a 150000-byte file reports 65536,
                        // 131072 and 150000.
                        this.UpdateUploadProgress();
                    }
                    while (readBytes >= buffer.Length);
                }
            }

            // Every failure is thrown as an exception, so this method never returns false.
            return true;
        }

        /// <summary>
        /// Upload all files in a directory.
        /// </summary>
        /// <param name="sourceDirectory">Source directory.</param>
        /// <param name="destinationDirectory">Destinatino directory.</param>
        /// <returns>True means success.</returns>
        public bool UploadAllFilesInDirectory(string sourceDirectory, string destinationDirectory)
        {
            // Only files in the top level are listed; subdirectories are not uploaded.
            string[] sourceFiles = Directory.GetFiles(sourceDirectory);

            // Both counters are reset so the progress event reports against the size of this batch
            // only.
            this.m_iTotalBytesToSend = 0;
            this.m_iBytesSent = 0;

            //// Find the total size of all local files.
            foreach (string sourceFilePath in sourceFiles)
            {
                // Each file is opened twice, once here to size it and once to upload it.
                using (FileStream inStream = File.Open(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    this.m_iTotalBytesToSend += inStream.Length;
                }
            }

            //// Upload all of the local filres.
            foreach (string sourceFilePath in sourceFiles)
            {
                // A destination of "dir" gives "dir/name.ext", which UploadFile turns into
                // "/dir/name.ext".
                string destinationFilePath = destinationDirectory + "/" + Path.GetFileName(sourceFilePath);

                if (false == this.UploadFile(sourceFilePath, destinationFilePath))
                {
                    EngineeringLog.LogEvent(LogManager.Severity.Error, "Could not upload file: '" + destinationFilePath + "'");
                }
            }

            return true;
        }

        /// <summary>
        /// Upload a directory.
        /// </summary>
        /// <param name="sourceDirectory">Source directory.</param>
        /// <param name="targetDirectory">Target directory.</param>
        /// <returns>True means success.</returns>
        public bool UploadDirectory(string sourceDirectory, string targetDirectory)
        {
            //// Create the new dir.
            if (false == this.CreateDirectory(targetDirectory))
            {
                // A failure to create the directory is logged, and the upload still goes ahead.
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Could not create directory: '" + targetDirectory + "'");
            }

            //// Upload all of the contents to the new directory.
            if (false == this.UploadAllFilesInDirectory(sourceDirectory, targetDirectory))
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Could not upload directory contents.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get the contents of a text file.
        /// </summary>
        /// <param name="ftpFileName">Ftp file name.</param>
        /// <returns>String with content.</returns>
        public string GetFileContents(string ftpFileName)
        {
            FtpWebRequest ftpRequest = CreateFtpRequest(WebRequestMethods.Ftp.DownloadFile, ftpFileName);

            // Leading and trailing whitespace and line breaks are removed from the file text.
            return GetFtpStringResponse(ftpRequest).Trim();
        }

        /// <summary>
        /// This method is called for all of the FTP CRUD operations.
        /// </summary>
        /// <param name="ftpRequestType">Ftp request type.</param>
        /// <param name="baseDirectory">Base directory.</param>
        /// <returns>FtpWebRequest that was created.</returns>
        protected FtpWebRequest CreateFtpRequest(string ftpRequestType, string baseDirectory)
        {
            Uri currentUri = this.m_FtpAddress;

            // A relative base directory is combined with the address under normal URI rules, so a
            // leading slash replaces the whole address path.
            if (!string.IsNullOrEmpty(baseDirectory))
            {
                //// Use relative as true since we're working in a sub-directory.
                currentUri = new Uri(this.m_FtpAddress, new Uri(baseDirectory, UriKind.Relative));
            }

            if (currentUri.IsDefaultPort)
            {
                currentUri = new UriBuilder(currentUri) { Port = this.m_iPort }.Uri;
            }

            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(currentUri);
            // KeepAlive off closes the control connection after each request.
            ftpRequest.KeepAlive = false;
            ftpRequest.Method = ftpRequestType;
            ftpRequest.Credentials = new NetworkCredential(this.m_UserName, this.m_Password);

            return ftpRequest;
        }

        /// <summary>
        /// Get a FTP response.
        /// </summary>
        /// <param name="ftpRequest">WebRequest object.</param>
        /// <returns>A response, as a string.</returns>
        protected static string GetFtpStringResponse(WebRequest ftpRequest)
        {
            string result = string.Empty;

            using (FtpWebResponse ftpResponse = (FtpWebResponse)ftpRequest.GetResponse())
            {
                using (Stream responseStream = ftpResponse.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        // Read with StreamReader's default decoding, which is UTF-8 unless a byte
                        // order mark says otherwise.
                        result = reader.ReadToEnd();
                        reader.Close();
                    }

                    responseStream.Close();
                }

                ftpResponse.Close();
            }

            return result;
        }

        /// <summary>
        /// Get an FTP boolean response.
        /// </summary>
        /// <param name="ftpRequest">FTP request.</param>
        /// <returns>True is success.</returns>
        protected static bool GetFtpResponse(WebRequest ftpRequest)
        {
            string ftpResponse = string.Empty;

            using (FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse())
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        ftpResponse = reader.ReadToEnd();
                        reader.Close();
                    }

                    responseStream.Close();
                }

                response.Close();
            }

            // Check the response string.  If its empty, we're good, 
            // otherwise something happended.
            if (string.IsNullOrEmpty(ftpResponse))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Update upload progress.
        /// </summary>
        protected void UpdateUploadProgress()
        {
            // Checked against null so uploads also run when no listener is attached.
            if (this.OnUploadProgressChanged != null)
            {
                this.OnUploadProgressChanged(this.m_iBytesSent, this.m_iTotalBytesToSend);
            }
        }
    }
}
