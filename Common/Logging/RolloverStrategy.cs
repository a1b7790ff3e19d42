/*
 * Decides which file a log entry goes to. The base class turns a mask into a format string with a
 * {0} slot, which NextFileName fills. The size strategy keeps one timestamp-based name, resumes
 * the newest existing file on first use, and on reaching the size limit picks a new name and
 * deletes the oldest files. The no-rollover strategy fills the slot with an empty string, so the
 * mask alone names the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security;

namespace Common.Logging
{
	[SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
	[SuppressMessage("Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Collections.Generic.Dictionary`2.#ctor(System.Int32,System.Collections.Generic.IEqualityComparer`1<!0>)")]
	public abstract class RolloverStrategy
    {
        protected RolloverStrategy(string fileNameMask)
        {
            if (String.IsNullOrEmpty(fileNameMask))
            {
                m_FileNameFormatString =  @"{0}";
            }
            else
            {
                // A mask without a slot gets one appended, so "app.log" becomes "app.log{0}".
                if (!fileNameMask.Contains(@"{0}"))
                {
                    fileNameMask += @"{0}";
                }
                
                m_FileNameFormatString = fileNameMask;
            }
        }

        protected abstract string NextFileName(IDictionary<string, string> logEntry);

        protected string FileNameFormatString
        {
            get { return m_FileNameFormatString; }
        }

        internal virtual string GetFileName(IDictionary<string, string> logEntry)
        {
            // For example, a mask of folder plus "{0}.log" filled with a fourteen-digit stamp
            // gives that stamp plus ".log" inside the folder.
            return String.Format(CultureInfo.InvariantCulture, FileNameFormatString, NextFileName(logEntry));
        }

        private readonly string m_FileNameFormatString;
    }

    ///<exclude/> 
    [SecuritySafeCritical]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords")]
    public class RolloverSizeStrategy : RolloverStrategy
    {
        public RolloverSizeStrategy(string folder, string fileNameMask, long maxFileSize, int maxFileCount)
            : base(Path.Combine(folder, fileNameMask))
        {
            MaxFileCount = maxFileCount;
            MaxSize = maxFileSize;
        }

        public RolloverSizeStrategy(string folder, string fileNameMask, long maxFileSize)
            : this(folder, fileNameMask, maxFileSize, DefaultMaxFileCount)
        {
        }

        protected override string NextFileName(IDictionary<string, string> logEntry)
        {
            if (String.IsNullOrEmpty(m_FileName))
            {
                m_FileName = MakeFileName(logEntry);
                FileInfo baseFileName = new FileInfo(String.Format(CultureInfo.InvariantCulture, FileNameFormatString, m_FileName));
                // On first use, the newest file in the folder, whatever its extension, becomes the
                // current name, so a restart keeps appending to it instead of starting a new file.
                FileInfo currentFile = LogFileInfo.GetCurrent(baseFileName.DirectoryName);
                if ((currentFile != null) && currentFile.Exists)
                {
                    m_FileName = Path.GetFileNameWithoutExtension(currentFile.Name);
                }
            }
            else
            {
                FileInfo fileInfo = new FileInfo(String.Format(CultureInfo.InvariantCulture, FileNameFormatString, m_FileName));
                // Rolls over only when the current file exists and has reached MaxSize bytes; a
                // file that is missing keeps the current name.
                if (fileInfo.Exists && fileInfo.Length >= MaxSize)
                {
                    m_FileName = MakeFileName(logEntry);
                    FileInfo[] files = LogFileInfo.GetFiles(fileInfo.DirectoryName);
                    // With MaxFileCount 5 and seven files, iRemove is 7 − 5 + 1 = 3, so the three
                    // oldest are deleted, leaving four plus the new file. With four or fewer
                    // files, nothing is deleted.
                    int iRemove = files.Length - MaxFileCount + 1;
                    int iFile = 0;
                    // The first deletion that fails stops the remaining deletions for this
                    // rollover and is logged at Warning; the new name is kept anyway.
                    try
                    {
                        while (iRemove > 0)
                        {
                            files[iFile++].Delete();
                            --iRemove;
                        }
                    }
                    catch (IOException ex)
                    {
                        EngineeringLog.LogEvent(LogManager.Severity.Warning, ex.ToString());
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        EngineeringLog.LogEvent(LogManager.Severity.Warning, ex.ToString());
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        EngineeringLog.LogEvent(LogManager.Severity.Warning, ex.ToString());
                    }
                }
            }
            return m_FileName;
        }

        private static string MakeFileName(IDictionary<string, string> logEntry)
        {
            string logEntryTime;

            // The entry's own time is preferred, so the file is named after its first entry; a
            // null entry or one without a time falls back to the current UTC time.
            if ((logEntry != null) && logEntry.TryGetValue(LogManager.DateTimeKey, out logEntryTime))
            {
                logEntryTime = FormatDateTime.ToFileName(logEntryTime);
            }
            else
            {
                logEntryTime = FormatDateTime.AsFileName(DateTime.UtcNow);
            }
            return logEntryTime;
        }

        private const int DefaultMaxFileCount = 5;

        private readonly int MaxFileCount;
        private readonly long MaxSize;
        private string m_FileName;
    }

    ///<exclude/> 
    public class NoRolloverStrategy : RolloverStrategy
    {
        public NoRolloverStrategy(string fileNameMask)
            : base(fileNameMask)
        {
        }

        protected override string NextFileName(IDictionary<string, string> logEntry)
        {
            return string.Empty;
        }
    }
}
