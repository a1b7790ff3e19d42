/*
 * Tests the shared Common and EvroVik libraries. It covers logging through LogManager, its writers
 * and XML filters; rollover; console and remote log handlers; debug output and scope tracing; an
 * FTP client against a local pyftpdlib server; INI files; file encryption and hashing; buffers;
 * event subscriber lookup; named threads and enum texts. Several of these change process-wide
 * state: LogFolder.BasePath, the LogManager singleton, Console.Out and the debug level. So each
 * test sets what it needs and puts writers, console and level back in finally blocks. Files go
 * into fresh folders from TemporaryFolder so no test sees another's files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.XPath;
using Common;
using Common.Crypto;
using Common.DebugLib;
using Common.Logging;
using EvroVik;
using Xunit;

namespace Tests
{
    internal static class TemporaryFolder
    {
        public static string Create()
        {
            // Each call gives a new GUID-named folder under the temp path; nothing here deletes it
            // afterwards.
            string path = Path.Combine(Path.GetTempPath(), "duoalign-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class LoggingTests
    {
        /// <summary>
        /// The smallest entry a writer or filter is given: log type, severity name and message.
        /// Tests add "time" when they need it.
        /// </summary>
        private static IDictionary<string, string> Entry(string logType, LogManager.Severity severity, string message)
        {
            return new Dictionary<string, string> { { "logtype", logType }, { "severity", severity.ToString() }, { "message", message } };
        }

        [Fact]
        public void EngineeringEntryIsWrittenAndReadBackThroughTheXmlFilters()
        {
            // A fresh base folder leaves this test's file as the only one in the engineering
            // folder, which the Single call below relies on.
            LogFolder.BasePath = TemporaryFolder.Create();
            // Marks this run's lines so lines from other tests in the same file are ignored.
            string id = Guid.NewGuid().ToString("N");
            EngineeringLogFileWriter writer = new EngineeringLogFileWriter();
            LogManager.Instance.AddLogWriter(writer);
            try
            {
                // Only the Warning line may reach the file; the Trace line must be dropped, or
                // Single below throws on two matches.
                EngineeringLog.LogEvent(LogManager.Severity.Warning, "kept " + id);
                EngineeringLog.LogEvent(LogManager.Severity.Trace, "dropped " + id);
            }
            finally
            {
                // The writer is removed and disposed before the file is read.
                LogManager.Instance.RemoveLogWriter(writer);
                writer.Dispose();
            }

            string[] lines = File.ReadAllLines(Directory.GetFiles(LogFolder.Engineering).Single()).Where(l => l.Contains(id)).ToArray();
            XPathDocument entry = new XPathDocument(new StringReader(lines.Single()));
            Assert.Contains("kept", lines[0]);
            SeverityXmlFilter severity = new SeverityXmlFilter { Severity = (int)LogManager.Severity.Warning };
            // The time filter wraps the severity filter, so Allows must pass both. Warning passes
            // at threshold Warning and fails at Error. With severity −1 and a window starting a
            // minute from now, the time check alone rejects the entry.
            DateTimeXmlFilter time = new DateTimeXmlFilter(severity) { StartDateTime = DateTime.UtcNow.AddMinutes(-5), StopDateTime = DateTime.UtcNow.AddMinutes(5) };
            Assert.True(time.Allows(entry));
            severity.Severity = (int)LogManager.Severity.Error;
            Assert.False(time.Allows(entry));
            severity.Severity = -1;
            time.StartDateTime = DateTime.UtcNow.AddMinutes(1);
            Assert.False(time.Allows(entry));
        }

        [Fact]
        public void RolloverKeepsAtMostItsNumberOfFiles()
        {
            string folder = TemporaryFolder.Create();
            // Each 300-character message is larger than the 200 passed to the size strategy, so
            // five writes overflow it repeatedly; only 2 files may remain.
            RollingFileLogWriter writer = new RollingFileLogWriter(new RolloverSizeStrategy(folder, "{0}.log", 200, 2));
            DateTime start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < 5; ++i)
            {
                IDictionary<string, string> entry = Entry("Engineering", LogManager.Severity.Info, new string('x', 300));
                // Times one second apart from a fixed UTC instant, formatted the way log entries
                // carry them.
                entry["time"] = FormatDateTime.AsLogEntry(start.AddSeconds(i));
                writer.Write(entry);
            }
            writer.Dispose();
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void GetLogWriterFindsEachTypeAndSetLogLevelChangesWhatIsKept()
        {
            LogFolder.BasePath = TemporaryFolder.Create();
            EngineeringLogFileWriter engineering = new EngineeringLogFileWriter();
            // One writer of every kind. GetLogWriter must return the very same instance for each
            // type, so no two types may collide.
            ILogWriter[] writers = { engineering, new EventLogFileWriter(), new MaintenanceLogFileWriter(), new OperationalLogFileWriter(), new SecurityLogFileWriter(), new ConsoleLogWriter(), new RemoteClientLogHandler() };
            foreach (ILogWriter writer in writers)
            {
                LogManager.Instance.AddLogWriter(writer);
            }
            try
            {
                foreach (ILogWriter writer in writers)
                {
                    Assert.Same(writer, LogManager.Instance.GetLogWriter(writer.LogWriterType));
                }
                Assert.True(engineering.Filter.Allows(Entry("Engineering", LogManager.Severity.Warning, "w")));
                // The test expects a return of 1, after which the engineering filter drops a
                // Warning it allowed just before.
                Assert.Equal(1, LogManager.Instance.SetLogLevel((int)LogManager.Severity.Error));
                Assert.Equal((int)LogManager.Severity.Error, LogManager.Instance.GetLogSeverity());
                Assert.False(engineering.Filter.Allows(Entry("Engineering", LogManager.Severity.Warning, "w")));
            }
            finally
            {
                // Shutdown in finally clears all seven writers from the singleton at once.
                LogManager.Instance.Shutdown();
            }
        }

        [Fact]
        public void ConsoleWriterPrintsAndRemoteHandlerRaisesItsEvent()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            ConsoleLogWriter writer = new ConsoleLogWriter();
            LogManager.Instance.AddLogWriter(writer);
            Console.SetOut(output);
            try
            {
                EngineeringLog.LogEvent(LogManager.Severity.Info, "printed line");
            }
            finally
            {
                Console.SetOut(console);
                LogManager.Instance.RemoveLogWriter(writer);
            }
            // Console lines carry the severity name, a colon and the message.
            Assert.Contains("Info: printed line", output.ToString());

            List<string> raised = new List<string>();
            RemoteClientLogHandler handler = new RemoteClientLogHandler();
            handler.LogEventReady += (s, e) => raised.Add(e.LogString);
            handler.Write(Entry("Event", LogManager.Severity.Ok, "condition cleared"));
            handler.Write(Entry("Security", LogManager.Severity.Error, "secret"));
            handler.Write(Entry("Event", LogManager.Severity.Error, "lamp failed"));
            // Only the Event entry with severity Error raises LogEventReady; the Ok Event entry
            // and the Security entry must raise nothing.
            Assert.Single(raised);
            Assert.Contains("Error: lamp failed", raised[0]);
        }

        [Fact]
        public void StdDebugAndScopeTraceEmitTheirLines()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                StdDebug.WriteLine(DebugLevel.Info, "plain line");
                StdDebug.ReportError(DebugLevel.Error, "reported");
                StdDebug.WriteToConsole(DebugLevel.Warning, "to console");
                // Raising the level to Error suppresses the Warning report that follows; finally
                // resets it to Info so later tests see the default.
                StdDebug.SetDebugLevel(DebugLevel.Error);
                StdDebug.ReportError(DebugLevel.Warning, "too verbose");
            }
            finally
            {
                StdDebug.SetDebugLevel(DebugLevel.Info);
                Console.SetOut(console);
            }
            Assert.Contains("plain line", output.ToString());
            // ReportError output is expected to contain "): Error: " before the text.
            Assert.Contains("): Error: reported", output.ToString());
            Assert.Contains("to console", output.ToString());
            Assert.DoesNotContain("too verbose", output.ToString());
            Assert.Throws<DebugException>(() => StdDebug.ThrowException("thrown"));

            List<string> raised = new List<string>();
            RemoteClientLogHandler handler = new RemoteClientLogHandler();
            handler.LogEventReady += (s, e) => raised.Add(e.LogString);
            LogManager.Instance.AddLogWriter(handler);
            try
            {
                // Even an empty scope must log a start line and a duration line through
                // LogManager, which the registered handler raises.
                using (new ScopeTrace("scope"))
                {
                }
            }
            finally
            {
                LogManager.Instance.RemoveLogWriter(handler);
            }
            Assert.Contains(raised, l => l.Contains("Scope Trace Starting: scope"));
            Assert.Contains(raised, l => l.Contains("Scope Trace scope took"));
        }
    }

    public class FtpClientTests
    {
        private static Process StartServer(string folder, int port)
        {
            // The server serves the given folder with write access. Its error output is read and
            // discarded so a full pipe cannot block it.
            Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -u duo -P align -d " + folder) { UseShellExecute = false, RedirectStandardError = true });
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            // Up to 100 connection attempts 100 ms apart, about ten seconds. If none succeeds, the
            // server is killed and a TimeoutException thrown.
            for (int tries = 0; tries < 100; ++tries)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return server;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            server.Kill();
            throw new TimeoutException("The FTP server did not start");
        }

        [Fact]
        public void ListsMakesUploadsDownloadsReadsAndDeletes()
        {
            string served = TemporaryFolder.Create(), local = TemporaryFolder.Create();
            File.WriteAllText(Path.Combine(local, "a.txt"), " alpha \n");
            File.WriteAllText(Path.Combine(local, "b.txt"), "beta");
            Process server = StartServer(served, 2121);
            try
            {
                // The port is given apart from the base URI.
                FtpClient client = new FtpClient("ftp://127.0.0.1/", "duo", "align", 2121);
                Assert.True(client.CreateDirectory("up"));
                Assert.True(client.UploadFile(Path.Combine(local, "a.txt"), "up/a.txt"));
                Assert.True(client.UploadDirectory(local, "all"));
                // A second upload of the folder while b.txt is held open for shared reading must
                // still succeed.
                using (new FileStream(Path.Combine(local, "b.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Assert.True(client.UploadDirectory(local, "all"));
                }
                // Creating a folder that already exists returns false.
                Assert.False(client.CreateDirectory("all"));
                Assert.Equal(new[] { "a.txt", "b.txt" }, client.ListDirectory("all/").OrderBy(n => n));
                // The stored text is " alpha " with a newline; the contents come back trimmed.
                Assert.Equal("alpha", client.GetFileContents("up/a.txt"));
                string downloaded = Path.Combine(local, "down.txt");
                // Unlike the other calls, DownloadFile takes a full URI with the port.
                client.DownloadFile(new Uri("ftp://127.0.0.1:2121/all/b.txt"), downloaded);
                Assert.Equal("beta", File.ReadAllText(downloaded));

                Assert.True(client.DeleteFile("up/a.txt"));
                // The folder is deleted once its file is gone, and the served folder is checked
                // directly on disk.
                Assert.True(client.DeleteDirectory("up"));
                Assert.False(Directory.Exists(Path.Combine(served, "up")));
            }
            finally
            {
                server.Kill();
            }
        }
    }

    public class UtilityTests
    {
        [Fact]
        public void IniFileWritesAndReadsValuesKeysAndSections()
        {
            IniFile ini = new IniFile(Path.Combine(TemporaryFolder.Create(), "test.ini"));
            // A nonzero result means the write succeeded. This value is overwritten below, so the
            // spaces around it are never read back.
            Assert.NotEqual(0, ini.WriteIniFileString("Projectors", "Fixed", " 127.0.0.1 "));
            ini.WriteIniFileString("Projectors", "Unfixed", "127.0.0.2");
            ini.WriteIniFileString("Camera", "Index", "0");
            ini.WriteIniFileString("Projectors", "Fixed", "127.0.0.9");
            Assert.Equal("127.0.0.9", ini.GetIniFileString("Projectors", "Fixed", "none"));
            Assert.Equal("none", ini.GetIniFileString("Projectors", "Missing", "none"));
            // Rewriting Fixed keeps its place: keys and sections come back in the order first
            // written, and a missing section gives no keys.
            Assert.Equal(new[] { "Fixed", "Unfixed" }, ini.GetKeys("Projectors"));
            Assert.Equal(new[] { "Projectors", "Camera" }, ini.GetCategories());
            Assert.Empty(ini.GetKeys("Missing"));
        }

        [Fact]
        public void CryptoRoundTripsHashesAndChecksPasswords()
        {
            string folder = TemporaryFolder.Create();
            string plain = Path.Combine(folder, "plain"), encrypted = Path.Combine(folder, "encrypted"), decrypted = Path.Combine(folder, "decrypted");
            File.WriteAllText(plain, "abc");
            // The well-known SHA-1 digest of "abc", in uppercase hex.
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", SHA1File.SHA1HashFile(plain));
            Assert.True(TDESFile.EncryptData(plain, encrypted));
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(encrypted));
            Assert.True(TDESFile.DecryptData(encrypted, decrypted));
            Assert.Equal("abc", File.ReadAllText(decrypted));

            Hash hash = new Hash();
            string stored = hash.SHA1Hash("secret");
            // Valid compares hashes of the given password, so case matters.
            Assert.True(hash.Valid("secret", stored));
            Assert.False(hash.Valid("Secret", stored));
        }

        /// <summary>
        /// Used only by the IsSubscriber checks below.
        /// </summary>
        public event EventHandler Changed;

        [Fact]
        public void BuffersEventsAndThreads()
        {
            // Capacity 3 after five puts keeps 3, 4, 5, enumerated oldest first. Get then returns
            // the oldest, 3.
            CircularBuffer<int> buffer = new CircularBuffer<int>(3);
            for (int i = 1; i <= 5; ++i)
            {
                buffer.Put(i);
            }
            List<int> items = new List<int>();
            foreach (int item in buffer)
            {
                items.Add(item);
            }
            Assert.Equal(new[] { 3, 4, 5 }, items);
            Assert.Equal(3, buffer.Get());

            ByteBuilder builder = new ByteBuilder();
            builder.Append(1);
            builder.Append(new byte[] { 2, 3 }, new byte[] { 4 });
            // The literal 1 is appended as a single byte. SubBytes takes 2 bytes starting at index
            // 1.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, builder.ToBytes());
            Assert.Equal(new byte[] { 2, 3 }, ByteBuilder.SubBytes(builder.ToBytes(), 1, 2));

            // The lookup finds the event by name on the owner and checks the subscriber. It is
            // false before subscribing and false for an object that never subscribed.
            Assert.False(EventUtilities.IsSubscriber("Changed", this, this));
            Changed += OnChanged;
            Assert.True(EventUtilities.IsSubscriber("Changed", this, this));
            Assert.False(EventUtilities.IsSubscriber("Changed", this, builder));
            DerivedOwner derived = new DerivedOwner();
            derived.Changed += OnChanged;
            // The event is declared on the base class and must still be found through a derived
            // owner.
            Assert.True(EventUtilities.IsSubscriber("Changed", derived, this));

            string name = null;
            bool background = false;
            // The thread must carry the given name and run as a background thread.
            Thread thread = BrimstoneThread.CreateThread("Named worker", () => { name = Thread.CurrentThread.Name; background = Thread.CurrentThread.IsBackground; });
            thread.Start();
            thread.Join();
            Assert.Equal("Named worker", name);
            Assert.True(background);
        }

        private void OnChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Exists so Changed is inherited rather than declared on the instance's own type.
        /// </summary>
        private class DerivedOwner : UtilityTests
        {
        }

        public enum Shade
        {
            Dark
        }

        /// <summary>
        /// Texts are taken from resources with this prefix, resource type and assembly.
        /// </summary>
        [EnumResourcePrefix("EvroVik_EErrors_", "EvroVik.Properties.Resources", "EvroVik.dll")]
        public enum ResourceErrors
        {
            kErrTooFewParameters,
            kErrNoText,
            kErrLast,
            /// <summary>
            /// An alias of kErrLast, so the four names make only 3 distinct values, hence the count
            /// of 3 below.
            /// </summary>
            kErrEnd = kErrLast
        }

        [Fact]
        public void EnumTextsComeFromTheResourceAssembly()
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(EErrors));
            Assert.Equal("Too few parameters", converter.ConvertToString(EErrors.kErrTooFewParameters));
            // The test expects this exact text for kErrFlash.
            Assert.Equal("kErrFlash (NiR)", converter.ConvertToString(EErrors.kErrFlash));

            Dictionary<Enum, string> texts = EnumResourcePrefixAttribute.GetStrings(typeof(ResourceErrors));
            Assert.Equal("Too few parameters", texts[ResourceErrors.kErrTooFewParameters]);
            // A value without a resource text falls back to its own name.
            Assert.Equal("kErrNoText", texts[ResourceErrors.kErrNoText]);
            Assert.Equal(3, texts.Count);

            Common.ComponentModel.EnumConverter shades = new Common.ComponentModel.EnumConverter(typeof(Shade));
            // The text follows the culture passed in: German gives the localised word, the
            // invariant culture the enum name.
            Assert.Equal("Dunkel", shades.ConvertToString(null, new CultureInfo("de-DE"), Shade.Dark));
            Assert.Equal("Dark", shades.ConvertToString(null, CultureInfo.InvariantCulture, Shade.Dark));
        }
    }
}
