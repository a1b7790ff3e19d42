/*
 * Builds and owns the objects of one alignment session, limited to one per machine by a global
 * named event. The constructor wires together the camera, the frame-and-dot detector, the serial
 * projector connector, the alignment thread and logging. Callers then run Initialize, connect,
 * create the test-pattern displayers and an aligner, and start the alignment thread, which
 * captures dots through a DotCapturer. CloseAsync closes the thread, then the connector, the
 * refresher and the camera, and reports through the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alignment.DuoAlign.PointGrey;

namespace Alignment.DuoAlign
{
    public class Formation : Disposable
    {
        /// <summary>
        /// Holds the global named event whose existence marks a running session; keeping it open is
        /// what blocks a second instance.
        /// </summary>
        private IDisposable waitHandle;

        private LogProvider logProvider;

        private Refresher refresher;

        public Formation()
        {
            bool createdNew;
            try
            {
                // createdNew is false when another process already holds an event of this name,
                // and that becomes AnotherProcessRunningException below; being denied access to
                // the event is treated the same way.
                this.waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\DuoAlignFormation", out createdNew);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new AnotherProcessRunningException(ex);
            }

            try
            {
                if (!createdNew)
                {
                    throw new AnotherProcessRunningException();
                }

                this.Settings = new Settings();

                this.SingleCamera = new SingleCamera();
                this.TooCloseToEdgeChecker = new TooCloseToEdgeChecker(this.SingleCamera);

                // Camera frames pass through DotDetector.DetectDot, and this provider is what
                // DotCapturer later listens to.
                this.FrameAndDotProvider =
                    new FrameAndDotProvider(DotDetector.DetectDot, this.SingleCamera);

                this.logProvider = new LogProvider();
                this.ProjectorsConnector =
                    new SerialProjectorsConnector(
                        this.Settings.TpcMessagingIsEnabled.Load,
                        this.Settings.ProjectorLoggingIsEnabled.Load,
                        this.logProvider);

                this.AlignmentThread = new CancelableThread();

                this.logProvider.Attach(this.ProjectorsConnector);
                this.logProvider.Attach(this.SingleCamera);
                this.logProvider.Attach(this.AlignmentThread);
                new LocalLogWriter(this.Settings.LocalLoggingIsEnabled.Load, this.LogProvider);
            }
            catch
            {
                // Any failure after the event was created closes it again, so a failed
                // construction does not keep the name held and block the next attempt.
                this.waitHandle.Dispose();
                this.waitHandle = null;
                throw;
            }
        }

        //
        // Public properties
        //

        public Settings Settings { get; private set; }

        public SingleCamera SingleCamera { get; private set; }

        public TooCloseToEdgeChecker TooCloseToEdgeChecker { get; private set; }

        public FrameAndDotProvider FrameAndDotProvider { get; private set; }

        public ProjectorsConnector<Socket> ProjectorsConnector { get; private set; }

        public CancelableThread AlignmentThread { get; private set; }

        public ILogProvider LogProvider
        {
            get { return this.logProvider; }
        }

        //
        // Public methods
        //

        public void Initialize()
        {
            // Must run before CloseAsync, because the close callback uses the refresher created
            // here.
            this.SingleCamera.Initialize();
            this.refresher = new Refresher(this.SingleCamera.Refresh, this.SingleCamera);
        }

        public void ConnectWithPreconfiguredIPAddresses()
        {
            try
            {
                // A FormatException thrown anywhere in Connect, including while loading the stored
                // addresses, is reported as MissingIPAddressException.
                this.Connect(SerialProjectorsConnector.NormalTimeout);
            }
            catch (FormatException ex)
            {
                throw new MissingIPAddressException(ex);
            }
        }

        public void Connect(TimeSpan timeout)
        {
            this.ProjectorsConnector.Connect(
                timeout,
                this.Settings.FixedIPAddress.Load(),
                this.Settings.UnfixedIPAddresses.Load());
        }

        public TestPatternDisplayer CreateFixedTestPatternDisplayer()
        {
            // The lambda loads the fixed test pattern for index tpi when the displayer asks for
            // it, not when the displayer is created.
            var fixedTestPatternDisplayer =
                new TestPatternDisplayer(
                    tpi => this.Settings.GetFixedTestPattern(tpi).Load(),
                    this.ProjectorsConnector.FixedSocket);

            this.logProvider.Attach("fixed projector " + this.Settings.FixedIPAddress.Load(), fixedTestPatternDisplayer);

            return fixedTestPatternDisplayer;
        }

        public IDictionary<TextAndSocket, ITestPatternDisplayer> CreateUnfixedProjectors()
        {
            IDictionary<TextAndSocket, ITestPatternDisplayer> targets =
                new Dictionary<TextAndSocket, ITestPatternDisplayer>();

            // Creates one displayer per unfixed socket entry, keyed by that entry; Add throws if
            // the same entry appears twice.
            foreach (var sock in this.ProjectorsConnector.Unfixed)
            {
                var testPatternDisplayer =
                    new TestPatternDisplayer(
                        tpi => this.Settings.GetUnfixedTestPattern(tpi).Load(),
                        sock.Socket);

                this.logProvider.Attach("unfixed projector " + sock.Text, testPatternDisplayer);

                targets.Add(sock, testPatternDisplayer);
            }

            return targets;
        }

        public CenterManyProjectorAligner CreateCenterManyProjectorAligner(
            ITestPatternDisplayer fixedTestPatternDisplayer,
            IDictionary<TextAndSocket, ITestPatternDisplayer> unfixedProjectors)
        {
            var aligner =
                new CenterManyProjectorAligner(
                    this.Settings.TestPatternDelay.Load(),
                    fixedTestPatternDisplayer,
                    unfixedProjectors,
                    this.TooCloseToEdgeChecker.Check);

            this.logProvider.Attach(aligner);

            return aligner;
        }

        public CenterManyProjectorAligner CreateCenterManyProjectorAligner()
        {
            return this.CreateCenterManyProjectorAligner(
                this.CreateFixedTestPatternDisplayer(),
                this.CreateUnfixedProjectors());
        }

        public DotCapturer CreateDotCapturer()
        {
            // The 20 second limit applies to each single dot the capturer waits for, not to a
            // whole Capture call.
            return new DotCapturer(this.FrameAndDotProvider, TimeSpan.FromSeconds(20));
        }

        public void StartAlignmentThread(CenterManyProjectorAligner aligner)
        {
            var capturer = this.CreateDotCapturer();
            var sleeper = new Sleeper();
            // Cancels both objects that Align blocks on; a canceled Capture throws
            // OperationCanceledException at its next check.
            Action notifyTerminate =
                () =>
                {
                    capturer.Cancel();
                    sleeper.Cancel();
                };

            // A new capturer is made for each start and disposed by the last action, which also
            // detaches it from FrameAndDotProvider.
            this.AlignmentThread.Start(
                () =>
                aligner.Align(sleeper.Sleep, capturer.Capture),
                notifyTerminate,
                () =>
                capturer.Dispose());
        }

        public static void HandleExceptions(Action<string> handleException, Action action)
        {
            if (handleException == null)
            {
                throw new ArgumentNullException("handleException");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // Only the five exception types below are reduced to their message and passed to
            // handleException; any other exception propagates to the caller.
            try
            {
                action();
            }
            catch (AnotherProcessRunningException ex)
            {
                handleException(ex.Message);
            }
            catch (ZenrolioIMBCheckException ex)
            {
                handleException(ex.Message);
            }
            catch (MissingIPAddressException ex)
            {
                handleException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                handleException(ex.Message);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                handleException(ex.Message);
            }
        }

        public void CloseAsync(Action callback)
        {
            // The callback is not invoked here; it is handed on to SingleCamera.CloseAsync as the
            // last step of closing.
            this.AlignmentThread.CloseAsync(() => this.OnAlignmentThreadClosedCallback(callback));
        }

        //
        // Protected methods
        //

        protected override void DisposeManaged()
        {
            // Closing the handle releases the named event, so once no other handle to it is open a
            // new Formation can be constructed.
            this.waitHandle.Dispose();
            this.waitHandle = null;
        }

        //
        // Private methods
        //

        private void OnAlignmentThreadClosedCallback(Action callback)
        {
            // Closes the projector connections first, then the refresher built on
            // SingleCamera.Refresh, then the camera, whose close completion calls the caller's
            // callback.
            this.ProjectorsConnector.Close();

            this.refresher.CloseAndDispose();

            this.SingleCamera.CloseAsync(callback);
        }
    }
}
