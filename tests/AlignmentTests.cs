using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Alignment;
using Alignment.DuoAlign;
using Alignment.DuoAlign.IntelligentLensSystem;
using Xunit;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace Tests
{
    /// <summary>Answers each message with the reply its responder gives and records it.</summary>
    internal class FakeSocket : ISocket, IDisposable
    {
        /// <summary>
        /// Every message passed to Send or SendReceive, in order; tests assert on it to see what
        /// the code under test emitted.
        /// </summary>
        public readonly List<string> Sent = new List<string>();
        /// <summary>
        /// By default every request gets an empty reply; tests replace this to script what the
        /// projector answers.
        /// </summary>
        public Func<string, string> Responder = message => "";
        /// <summary>
        /// When set, Send throws a NotConnected SocketException instead of recording. SendReceive
        /// ignores the flag, so only one-way messages simulate a dropped connection.
        /// </summary>
        public bool Unreachable;

        public void Send(string message)
        {
            if (Unreachable)
            {
                throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NotConnected);
            }
            Sent.Add(message);
        }

        public string SendReceive(string message)
        {
            // Recorded before the responder runs, so the message is in Sent even if the responder
            // throws.
            Sent.Add(message);
            return Responder(message);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Keeps the settings file as it was before the test.</summary>
    internal class SettingsFileScope : IDisposable
    {
        /// <summary>
        /// The tests expect Settings and the command program to read and write this same file,
        /// because they prepare it here and check what Settings loads from it.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenrolio", "DuoAlign.ini");
        /// <summary>
        /// The previous file content, or null when no file existed, so Dispose knows whether to
        /// restore or delete.
        /// </summary>
        private readonly string saved;

        public SettingsFileScope(string content)
        {
            // Read before the folder is created and the file written; writing first would lose the
            // old content.
            saved = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, content);
        }

        public void Dispose()
        {
            // When there was no file before the test, the test's file is removed, but the folder
            // created for it stays.
            if (saved == null)
            {
                File.Delete(FilePath);
            }
            else
            {
                File.WriteAllText(FilePath, saved);
            }
        }
    }

    public class CommandTests
    {
        [Fact]
        public void CommandAlignsAnUnfixedProjectorToTheFixedOne()
        {
            // Set before Start, because Start writes the scene file at once through Scene.Write.
            Environment.SetEnvironmentVariable("DUOALIGN_SCENE", Path.Combine(Path.GetTempPath(), "duoalign-test-scene.txt"));
            // Both loopback projectors listen on port 5000 before Start returns, so Main can
            // connect at once. Their accept threads are background threads and are never stopped,
            // so they live as long as the test process.
            StandIn.Program.Start(new[] { "127.0.0.1", "127.0.0.2" });
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Delay is the test pattern delay, the same key the settings test reads (one second
            // here instead of the four-second default). The addresses match the two projectors
            // just started.
            using (new SettingsFileScope("Fixed_IP=127.0.0.1\nUnfixed_IP=127.0.0.2\nDelay=00:00:01\nLocalLoggingIsEnabled=False\n"))
            {
                // Output is redirected only while Main runs and is restored in finally, so a
                // failing Main does not leave the test runner writing into the StringWriter.
                Console.SetOut(output);
                try
                {
                    Assert.Equal(0, Alignment.DuoAlign.Command.Program.Main());
                }
                finally
                {
                    Console.SetOut(console);
                }
            }
            // The alignment is judged only by the exit code and these progress lines: target set,
            // the unfixed projector aligned, and the final summary.
            Assert.Contains("Target set", output.ToString());
            Assert.Contains("Unfixed projector 127.0.0.2 aligned to the target", output.ToString());
            Assert.Contains("All projectors aligned successfully", output.ToString());
        }
    }

    public class DotTests
    {
        /// <summary>
        /// A 640×480 black 24-bit bitmap with a white filled circle 12 pixels across centred on
        /// each point. With no points the frame is all black. The caller disposes it.
        /// </summary>
        internal static Bitmap Frame(params PointF[] dots)
        {
            Bitmap bitmap = new Bitmap(640, 480, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Black);
                foreach (PointF dot in dots)
                {
                    graphics.FillEllipse(Brushes.White, dot.X - 6, dot.Y - 6, 12, 12);
                }
            }
            return bitmap;
        }

        [Fact]
        public void DotDetectorFindsTheDotAndRejectsAnEmptyFrame()
        {
            using (Bitmap frame = Frame(new PointF(200, 150)))
            {
                // The found centre must lie within one pixel of the drawn circle's centre
                // (200,150).
                Point dot = DotDetector.DetectDot(frame);
                Assert.InRange(dot.X, 199, 201);
                Assert.InRange(dot.Y, 149, 151);
            }
            using (Bitmap empty = Frame())
            {
                // An all-black frame must throw NoDetectableDotException rather than return a
                // point.
                Assert.Throws<NoDetectableDotException>(() => DotDetector.DetectDot(empty));
            }
        }

        [Fact]
        public void CenterIsTheMedianAndErraticSamplesAreRefused()
        {
            // The median, not the mean: sorted {3,4,9} gives 4, whereas the mean would be 5.33.
            // Five samples swinging between 0 and 20 are refused as erratic, and a two-sample
            // array is refused with ArgumentException.
            Assert.Equal(4, CenterCalculator.CalculateCenter(new double[] { 3, 9, 4 }));
            Assert.Throws<ErraticDotDetectionException>(() => CenterCalculator.CalculateCenter(new double[] { 0, 20, 0, 20, 0 }));
            Assert.Throws<ArgumentException>(() => CenterCalculator.CalculateCenter(new double[] { 1, 2 }));
        }

        private class FakeDotProvider : IDotProvider
        {
            /// <summary>
            /// Both events start with an empty handler so Raise can call them without a null check.
            /// </summary>
            public event EventHandler<EventArgs<Point>> NewDotEvent = (s, e) => { };
            public event EventHandler<EventArgs> NoDotEvent = (s, e) => { };

            /// <summary>
            /// Each sample fires NewDotEvent followed by NoDotEvent, so the consumers under test
            /// must cope with both arriving for every sample.
            /// </summary>
            public void Raise(Point dot)
            {
                NewDotEvent(this, new EventArgs<Point>(dot));
                NoDotEvent(this, EventArgs.Empty);
            }
        }

        [Fact]
        public void DotCapturerTakesTheMedianTimesOutAndCancels()
        {
            FakeDotProvider provider = new FakeDotProvider();
            using (DotCapturer capturer = new DotCapturer(provider, TimeSpan.FromMilliseconds(400)))
            {
                bool stop = false;
                // A dot every 20 ms, with X cycling 10, 11, 12 and Y fixed at 20. Any three
                // consecutive samples hold 10, 11 and 12, whose median is 11.
                Thread camera = new Thread(() =>
                {
                    for (int i = 0; !stop; ++i)
                    {
                        provider.Raise(new Point(10 + (i % 3), 20));
                        Thread.Sleep(20);
                    }
                });
                camera.Start();
                Point captured = capturer.Capture(3);
                stop = true;
                camera.Join();
                Assert.Equal(11, captured.X);
                Assert.Equal(20, captured.Y);

                // The camera thread has stopped, so no dot arrives and a one-sample capture must
                // end in TimeoutException after the 400 ms given above.
                Assert.Throws<TimeoutException>(() => capturer.Capture(1));
                // After Cancel, the next capture must throw OperationCanceledException rather than
                // wait for the timeout.
                capturer.Cancel();
                Assert.Throws<OperationCanceledException>(() => capturer.Capture(1));
            }
        }

        private class FakeFrameProvider : IFrameProvider
        {
            public event EventHandler<EventArgs<Bitmap>> NewFrameEvent = (s, e) => { };

            public void Raise(Bitmap frame)
            {
                NewFrameEvent(this, new EventArgs<Bitmap>(frame));
            }
        }

        [Fact]
        public void TooCloseToEdgeCheckerNeedsAFrameAndKeepsATenPercentMargin()
        {
            FakeFrameProvider camera = new FakeFrameProvider();
            TooCloseToEdgeChecker checker = new TooCloseToEdgeChecker(camera);
            // Before any frame has arrived, Check throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => checker.Check(new Point(320, 240)));
            using (Bitmap frame = Frame())
            {
                // The bitmap is disposed right after being raised and the checks below still pass,
                // so the checker must not read the frame afterwards.
                camera.Raise(frame);
            }
            checker.Check(new Point(320, 240));
            // A ten percent margin of 640×480 is 64 and 48 pixels. So (64,48) is just allowed, X
            // 63 is too close to the left edge, and Y 433 is past the bottom limit of 480−48 =
            // 432.
            checker.Check(new Point(64, 48));
            Assert.Throws<TooCloseToEdgeException>(() => checker.Check(new Point(63, 240)));
            Assert.Throws<TooCloseToEdgeException>(() => checker.Check(new Point(320, 433)));
        }

        [Fact]
        public void DotConsistencyIsOneForASteadyDotAndLowForAJumpingOne()
        {
            FakeDotProvider provider = new FakeDotProvider();
            Alignment.DuoAlign.Interactive.DotConsistencyMonitor monitor = new Alignment.DuoAlign.Interactive.DotConsistencyMonitor(provider);
            // Starts at −1 so the assertion also shows that the event fired.
            double consistency = -1;
            monitor.ConsistencyUpdatedEvent += (s, e) => consistency = e.Arg;
            // Two identical dots give a consistency of exactly 1.0; a jump of 5 pixels must drop
            // it below 0.5.
            provider.Raise(new Point(100, 100));
            provider.Raise(new Point(100, 100));
            Assert.Equal(1.0, consistency);
            provider.Raise(new Point(105, 100));
            Assert.True(consistency < 0.5);
        }
    }

    public class LensTests
    {
        [Fact]
        public void CalibrationIsTheStepWeightedMeanAndRefusesAStall()
        {
            // Stall test is equality with the zero vector, plus vector addition and scaling by a
            // step count.
            Calibration<Vector> calibration = new Calibration<Vector>(v => v == new Vector(0, 0), (l, r) => l + r, (l, r) => l * r);
            calibration.Initialize(new Vector(50, 0), 25);
            calibration.Adjust(new Vector(-300, 0), -75);
            // The samples give 50/25 = 2 and −300/−75 = 4 pixels per step. Weighted by 25 and 75
            // steps, that is (2·25 + 4·75)/100 = 3.5.
            Assert.Equal(new Vector(3.5, 0), calibration.PixelsPerStep);
            // No pixel movement over 10 steps counts as a stall.
            Assert.Throws<ApparentMalfunctionException>(() => calibration.Adjust(new Vector(0, 0), 10));
        }

        /// <summary>
        /// The dot moves half a pixel per step on each axis from (300,200). Stuck makes steps
        /// change nothing, like a lens that does not move. numFrames is ignored.
        /// </summary>
        private class LinearLens : IStepper
        {
            public bool Stuck;
            public int X, Y;

            public void StepHorizontally(int offset)
            {
                X += Stuck ? 0 : offset;
            }

            public void StepVertically(int offset)
            {
                Y += Stuck ? 0 : offset;
            }

            public Point Dot(int numFrames)
            {
                return new Point(300 + 0.5 * X, 200 + 0.5 * Y);
            }
        }

        [Fact]
        public void OverseerRefusesMovesTheLensDidNotMake()
        {
            LinearLens lens = new LinearLens();
            CenterUnfixedOverseer overseer = new CenterUnfixedOverseer(lens.Dot, lens);
            overseer.X.InitiallyCalibrate();
            Point current = overseer.Y.InitiallyCalibrate();
            // (285,185) means both axes ended at −30 steps: 300 + 0.5·(−30) = 285. Reaching
            // (300,200) needs (15,15) pixels, which at 0.5 pixel per step is (30,30) steps.
            Assert.Equal(new Point(285, 185), current);
            Assert.Equal(new Vector(30, 30), overseer.SolveForSteps(new Point(300, 200) - current));

            // With the lens stuck, a move or a change of direction leaves the dot where it was,
            // and both must be refused as a malfunction.
            lens.Stuck = true;
            Assert.Throws<ApparentMalfunctionException>(() => overseer.X.MoveSameDirection(current, 3, -100));
            Assert.Throws<ApparentMalfunctionException>(() => overseer.Y.ChangeDirection(current));
        }

        [Fact]
        public void StepperRefusesToPassTheBoundaryAndMovesWithinIt()
        {
            FakeSocket socket = new FakeSocket();
            // Horizontal lens at 1500 moving positive, vertical at −1500 moving negative. Any
            // "+RNGP" request gets 1650, and every other request, the negative range included,
            // gets an error reply.
            socket.Responder = m => m == "(#LHO?)" ? "(#LHO!1500 1)" : m == "(#LVO?)" ? "(#LVO!-1500 -1)" : m.Contains("+RNGP") ? "(#LHO+RNGP!1650)" : "(ERR!\"Unknown sub-code\")";
            Stepper stepper = new Stepper(t => { }, socket);
            // The test expects the limit between 1550 and 1551 steps on both sides: 1500+51 and
            // −1500−51 are refused, 1500+50 is allowed.
            Assert.Throws<BoundaryException>(() => stepper.StepHorizontally(51));
            Assert.Throws<BoundaryException>(() => stepper.StepVertically(-51));
            stepper.StepHorizontally(50);
            // An allowed step goes out as a relative move; a refused one is never sent.
            Assert.Contains("(LHO+MOVR 50)", socket.Sent);
            Assert.DoesNotContain("(LHO+MOVR 51)", socket.Sent);
        }

        [Fact]
        public void ResponsesParseToPositionAndDirection()
        {
            // A reply gives position then direction. A direction of 0 and a non-numeric position
            // are rejected, as are a request text ending in "?" and a malformed string.
            ComponentResponse response = ComponentResponse.Parse("(#LHO!12 -1)");
            Assert.Equal(12, response.Position);
            Assert.Equal(-1, response.Direction);
            Assert.Throws<SerialResponseParseException>(() => ComponentResponse.Parse("(#LHO!12 0)"));
            Assert.Throws<SerialResponseParseException>(() => ComponentResponse.Parse("(#LHO!x 1)"));
            Assert.Throws<SerialResponseParseException>(() => Response.Parse("(#LHO?)"));
            Assert.Throws<SerialResponseParseException>(() => Response.Parse("(a)b!1"));
        }
    }

    public class ProjectorTests
    {
        private class FakeConnector : ProjectorsConnector<FakeSocket>
        {
            public int SocketsCreated;

            protected override FakeSocket CreateSocket(System.Net.IPAddress ipAddress, TimeSpan timeout)
            {
                ++SocketsCreated;
                return new FakeSocket();
            }

            protected override void PrepareForDisconnection()
            {
            }
        }

        [Fact]
        public void ConnectorChecksEveryAddressBeforeOpeningAny()
        {
            FakeConnector connector = new FakeConnector();
            // SocketsCreated stays 0 after both failures, so every address, the valid fixed one
            // included, must be checked before any socket is opened.
            Assert.Throws<MissingIPAddressException>(() => connector.Connect(TimeSpan.FromSeconds(1), "127.0.0.1", new string[0]));
            FormatException bad = Assert.Throws<FormatException>(() => connector.Connect(TimeSpan.FromSeconds(1), "127.0.0.1", new[] { "127.0.0.2", "300.1.2.3" }));
            Assert.Contains("\"300.1.2.3\" is not a valid IP address.", bad.Message);
            Assert.Equal(0, connector.SocketsCreated);
            connector.Connect(TimeSpan.FromSeconds(1), "127.0.0.1", new[] { "127.0.0.2" });
            Assert.True(connector.IsConnected);
            // One socket for the fixed projector and one for each unfixed address.
            Assert.Equal(2, connector.SocketsCreated);
            connector.Disconnect();
            Assert.False(connector.IsConnected);
        }

        [Fact]
        public void TestPatternDisplayerReadsTheLampAndThePatternReply()
        {
            FakeSocket socket = new FakeSocket();
            // Each identifier's name is used as the pattern name, so Alignment is sent as
            // "Alignment".
            TestPatternDisplayer displayer = new TestPatternDisplayer(id => id.ToString(), socket);
            socket.Responder = m => "(PWR+STAT!001)";
            Assert.True(displayer.IsLampOn());
            socket.Responder = m => "(PWR+STAT!000)";
            Assert.False(displayer.IsLampOn());

            socket.Responder = m => "$";
            displayer.Display(TestPatternIdentifier.Alignment);
            Assert.Contains("($ITP \"Alignment\")", socket.Sent);
            socket.Responder = m => "$\r";
            // A trailing carriage return after "$" must be refused, so the acknowledgement has to
            // be exactly "$".
            Assert.Throws<TestPatternDisplayException>(() => displayer.Display(TestPatternIdentifier.Black));
        }

        private class FakeLogProvider : ILogProvider
        {
            public event EventHandler<EventArgs<string>> ErrorEvent = (s, e) => { };
            public event EventHandler<EventArgs<string>> AlignmentEvent = (s, e) => { };
            public event EventHandler<EventArgs<string>> CameraEvent = (s, e) => { };
            public event EventHandler<EventArgs<string>> ProjectorEvent = (s, e) => { };

            public void RaiseAlignment(string text)
            {
                AlignmentEvent(this, new EventArgs<string>(text));
            }
        }

        [Theory]
        [InlineData("(PNG!060 001 000 000)", true, true)]
        [InlineData("(PNG!046 005 000 000)", true, true)]
        [InlineData("(PNG!046 004 001 000)", true, false)]
        [InlineData("(PNG!046 003 009 000)", false, false)]
        [InlineData("(PNG 060 001 000)", false, false)]
        public void ProjectorLogWriterWritesOnlyToModelsThatSupportIt(string png, bool tpc, bool log)
        {
            FakeSocket socket = new FakeSocket();
            socket.Responder = m => png;
            FakeLogProvider logProvider = new FakeLogProvider();
            // The writer is not kept in a variable; the event it subscribes to on logProvider
            // keeps it reachable.
            new ProjectorLogWriter(() => true, () => true, logProvider, socket);
            logProvider.RaiseAlignment("Target set");
            // Which of the two messages is sent depends only on the PNG reply. A reply without "!"
            // counts as a model that supports neither.
            Assert.Equal(tpc, socket.Sent.Contains("(MSG+USER \"DuoAlign: Target set\")"));
            Assert.Equal(log, socket.Sent.Contains("(MSG+LOGN \"DuoAlign: Target set\")"));

            // A projector that dropped the connection does not stop the alignment.
            socket.Unreachable = true;
            logProvider.RaiseAlignment("Unfixed projector aligned");
        }

        [Fact]
        public void CancelableThreadCancelsTheWorkAndReportsIt()
        {
            CancelableThread thread = new CancelableThread();
            ManualResetEvent canceled = new ManualResetEvent(false);
            ManualResetEvent done = new ManualResetEvent(false);
            bool canceledEvent = false;
            thread.CanceledEvent += (s, e) => canceledEvent = true;
            thread.DoneEvent += (s, e) => done.Set();
            // The work blocks until the cancel delegate signals it, then throws
            // OperationCanceledException. canceledEvent is read only after DoneEvent fires, so the
            // test relies on CanceledEvent being raised first.
            thread.Start(() =>
            {
                canceled.WaitOne();
                throw new OperationCanceledException();
            }, () => canceled.Set(), () => { });
            thread.Cancel();
            Assert.True(done.WaitOne(5000));
            Assert.True(canceledEvent);
        }

        [Fact]
        public void SettingsAreSavedAndLoadedThroughTheSettingsFile()
        {
            using (new SettingsFileScope("Delay=bad\nFixed_Alignment_Name=Legacy Dot\n"))
            {
                Settings settings = new Settings();
                // An unparsable Delay falls back to four seconds. Fixed_Alignment_Name overrides
                // the fixed projector's alignment pattern name, and with no unfixed key the list
                // loads empty.
                Assert.Equal(TimeSpan.FromSeconds(4), settings.TestPatternDelay.Load());
                Assert.Equal("Legacy Dot", settings.GetFixedTestPattern(TestPatternIdentifier.Alignment).Load());
                Assert.Empty(settings.UnfixedIPAddresses.Load());

                settings.UnfixedIPAddresses.Save(new[] { "127.0.0.2", "127.0.0.3" });
                settings.TestPatternDelay.Save(TimeSpan.FromSeconds(2));
                Settings reloaded = new Settings();
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, reloaded.UnfixedIPAddresses.Load());
                Assert.Equal(TimeSpan.FromSeconds(2), reloaded.TestPatternDelay.Load());
                // Saving replaces the bad Delay line rather than adding a second one, so "Delay="
                // occurs exactly once.
                Assert.Equal(1, File.ReadAllText(SettingsFileScope.FilePath).Split(new[] { "Delay=" }, StringSplitOptions.None).Length - 1);
            }
        }
    }
}
