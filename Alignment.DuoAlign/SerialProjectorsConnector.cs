using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Windows;
using Alignment.DuoAlign.IntelligentLensSystem;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// I am an instance of ProjectorsConnector that connects using a serial connection.
    /// </summary>
    public class SerialProjectorsConnector : ProjectorsConnector<Socket>
    {
        /// <summary>
        /// I am the default time allowed for connection to the projectors.
        /// </summary>
        public static readonly TimeSpan NormalTimeout = TimeSpan.FromSeconds(3);

        public static readonly TimeSpan FastTimeout = TimeSpan.FromSeconds(1);

        private static readonly ISetting<bool> ExemptFromZenrolioIMBCheck = new Setting<bool>(bool.Parse, "EFCIC", false);

        private Func<bool> loadTpcMessagingIsEnabled;
        private Func<bool> loadProjectorLoggingIsEnabled;
        private ILogProvider logProvider;

        private ICollection<Action> prepareForDisconnectionActions = new LinkedList<Action>();

        /// <summary>
        /// I initialize myself with the specified arguments.
        /// 
        /// <param name="loadTpcMessagingIsEnabled">I load whether or not the user has enabled TPC messaging.</param>
        /// <param name="loadProjectorLoggingIsEnabled">I load whether or not the user has enabled projector logging.</param>
        /// <param name="logProvider">I provide logs.</param>
        /// </summary>
        public SerialProjectorsConnector(Func<bool> loadTpcMessagingIsEnabled, Func<bool> loadProjectorLoggingIsEnabled, ILogProvider logProvider)
        {
            this.loadTpcMessagingIsEnabled = loadTpcMessagingIsEnabled;
            this.loadProjectorLoggingIsEnabled = loadProjectorLoggingIsEnabled;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// I create an open socket connected to the specified IP address.
        /// 
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="timeout">The timeout for connection to the projector.</param>
        ///
        /// <returns>An open socket.</returns>
        ///
        /// Exceptions: OperationCanceledException if the user cancels the operation.
        /// TimeoutException if the operation exceeds the specified timeout.
        /// </summary>
        protected override Socket CreateSocket(IPAddress ipAddress, TimeSpan timeout)
        {
            Socket socket = new Socket(ipAddress, 5000, timeout);

            try
            {
                // Reset before probing so that a failed connection never leaves the flag from an
                // earlier projector.
                GlobalValues.FusionProjector = false;
                // The reply is split on '!' and the first word after it decides the projector
                // type. See IMBProjector.
                string[] words = socket.SendReceive("(PNG?)").Split('!');
                if (!IMBProjector(words))
                {
                    socket.Send("(UID \"service\" \"<service-password>\")");
                    // For non-"060" projectors, the IMB device type must contain ZENROLIO unless
                    // the EFCIC setting exempts it. The comparison is case-insensitive through the
                    // invariant upper-case form.
                    if (!ExemptFromZenrolioIMBCheck.Load() && !socket.SendReceive("(IMI+DEVT?)").ToUpper(System.Globalization.CultureInfo.InvariantCulture).Contains("ZENROLIO"))
                    {
                        throw new ZenrolioIMBCheckException();
                    }
                }
                else
                {
                    GlobalValues.FusionProjector = true;
                    socket.Send("(UID \"engineering\" \"<engineering-password>\")");
                }

                ProjectorLogWriter logWriter = new ProjectorLogWriter(loadTpcMessagingIsEnabled, loadProjectorLoggingIsEnabled, logProvider, socket);
                // The log writer is closed in PrepareForDisconnection rather than here, so logging
                // lasts for the socket's life.
                prepareForDisconnectionActions.Add(logWriter.Close);

                return socket;
            }
            catch
            {
                // Any failure after opening, including the IMB check, disposes the socket before
                // rethrowing, so no half-checked connection is returned.
                socket.Dispose();
                throw;
            }
        }
        private bool IMBProjector(string[] words)
        {
            string[] pngParts = null;       // PNG? result words
            bool projType = false;
            // Replies without a '!' or with an empty second part count as not "060".
            if (words.Length > 1)
            {
                // Grab A from PNG
                pngParts = words[1].Split(' ');
                if (pngParts.Length > 0)
                {
                    string rA = pngParts[0];

                    // The comparison is exact and ordinal, so "60" or " 060" does not match.
                    if (rA.Equals("060"))
                        projType = true;
                }
            }
            return projType;
        }

        /// <summary>
        /// I perform actions that should be performed before disconnecting from the projectors.
        /// </summary>
        protected override void PrepareForDisconnection()
        {
            foreach (Action action in prepareForDisconnectionActions)
            {
                action.Invoke();
            }

            // Cleared so that a second call does not close the same writers again.
            prepareForDisconnectionActions.Clear();
        }
    }

    /// <summary>
    /// I sleep, a method which is cancellable.
    /// </summary>
    class Sleeper
    {
        private bool isCanceled;

        /// <summary>
        /// I cancel.
        /// </summary>
        public void Cancel()
        {
            isCanceled = true;
        }

        /// <summary>
        /// I sleep for the specified duration, unless I am cancelled, in which case I sleep for a negligible amount of time.
        /// </summary>
        public void Sleep(TimeSpan duration)
        {
            // Zero or negative durations are rejected, because the loop would not run and a cancel
            // would go unnoticed.
            if (duration <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("duration", "duration must be greater than zero");

            TimeSpan checkDuration = TimeSpan.FromMilliseconds(100);

            TimeSpan totalDuration = TimeSpan.Zero;
            // Sleeps in 100 ms slices and checks for cancellation between them, so a cancel takes
            // effect within about 100 ms. The total is rounded up to a whole slice, so 250 ms
            // sleeps 300 ms.
            while (totalDuration < duration)
            {
                if (isCanceled)
                    throw new OperationCanceledException("Sleep was canceled");

                System.Threading.Thread.Sleep(checkDuration);

                totalDuration += checkDuration;
            }
        }
    }

    /// <summary>
    /// I use multiple projectors to perform an alignment, one of which is fixed and others which are unfixed.
    /// </summary>
    public abstract class ManyProjectorAligner<T>
    {
        private static int areLampsOnSeconds = 1;
        private static int openDousersSeconds = 1;
        private static int setTargetSeconds = 4;
        private static int verifySeconds = 3;

        /// <summary>
        /// I signal that movement is active.
        /// </summary>
        public event EventHandler MovementActiveEvent = delegate { };

        /// <summary>
        /// I signal that movement is inactive.
        /// </summary>
        public event EventHandler MovementInactiveEvent = delegate { };

        /// <summary>
        /// I signal that progress has changed.  The change in value is indicated by the ProgressNumerator property.
        /// 
        /// Note that all events triggered by this class are NOT guaranteed to be triggered by the subscriber's thread.
        /// </summary>
        public event EventHandler ProgressChangedEvent = delegate { };

        /// <summary>
        /// I signal that the alignment has started.
        /// 
        /// Note that all events triggered by this class are NOT guaranteed to be triggered by the subscriber's thread.
        /// </summary>
        public event EventHandler StartedEvent = delegate { };

        /// <summary>
        /// I signal that a target has been set.
        /// 
        /// Note that all events triggered by this class are NOT guaranteed to be triggered by the subscriber's thread.
        /// </summary>
        public event EventHandler<EventArgs<T>> TargetSetEvent = delegate { };

        /// <summary>
        /// I signal that the unfixed projector identified by the specified text has been aligned.
        /// 
        /// Note that all events triggered by this class are NOT guaranteed to be triggered by the subscriber's thread.
        /// </summary>
        public event EventHandler<EventArgs<string>> UnfixedProjectorAlignedEvent = delegate { };

        /// <summary>
        /// I signal that the alignment has finished successfully.  Another event is triggered when the alignment fails.
        /// 
        /// Note that all events triggered by this class are NOT guaranteed to be triggered by the subscriber's thread.
        /// </summary>
        public event EventHandler AllProjectorsAlignedSuccessfullyEvent = delegate { };

        /// <summary>
        /// I signal that an error has occurred while performing the Align command.  It is up to clients to close the projectors when errors occur.
        /// 
        /// Note that all events triggered by this class are NOT guaranteed to be triggered by the subscriber's thread.
        /// </summary>
        public event EventHandler<EventArgs<string>> ErrorEvent = delegate { };

        [Serializable]
        private class VerificationException : Exception
        {
            public VerificationException()
                : base("The verification has failed due to unexpected movement.  Either the camera has moved or one of the projectors has moved during the alignment.")
            {
            }
        }

        private int progressNumerator;
        private TimeSpan testPatternDelay;
        private ITestPatternDisplayer fixedTestPatternDisplayer;
        private IDictionary<TextAndSocket, ITestPatternDisplayer> unfixedProjectors;
        private Action<T> checkTooCloseToEdge;

        /// <summary>
        /// The progress denominator.
        /// </summary>
        public int ProgressDenominator
        {
            // The total must match every increment made in AlignWithExceptions and
            // AlignUnfixedProjector. The dot transitions on each side are: one per projector in
            // DisplayDotActDisplayBlack for the target, plus per unfixed projector one for the
            // move and two for the verify steps. Two of those per-projector transitions are
            // counted in the last term together with verifySeconds. Change both sides together.
            get { return areLampsOnSeconds * NumProjectors + openDousersSeconds + TestPatternTransitionSeconds * NumProjectors + setTargetSeconds + UnfixedAlignerProgressDenominator * unfixedProjectors.Count + unfixedProjectors.Count * 2 * (TestPatternTransitionSeconds + verifySeconds); }
        }

        protected abstract int UnfixedAlignerProgressDenominator
        {
            get;
        }

        /// <summary>
        /// The progress numerator.
        /// </summary>
        public int ProgressNumerator
        {
            get { return progressNumerator; }
            private set
            {
                // Events fire only on increases, so restoring or lowering the value stays silent.
                // Align resets the field directly and raises the event itself.
                bool numeratorHasIncreased = progressNumerator < value;

                progressNumerator = value;

                if (numeratorHasIncreased)
                {
                    ProgressChangedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// I perform the align command.
        /// 
        /// <param name="sleep">I cause the thread to sleep.  It is passed exactly one parameter which indicates the amount of
        /// duration for which to sleep.</param>
        /// <param name="capture">I capture the current coordinates of the dot.  It is passed exactly one parameter which
        /// indicates the numbers of consecutive captures which must agree before I succeed.</param>
        /// </summary>
        public void Align(Sleep sleep, Func<int, T> capture)
        {
            if (sleep == null)
                throw new ArgumentNullException("sleep");

            if (capture == null)
                throw new ArgumentNullException("capture");

            // Set through the field, not the property, because the setter would not raise on a
            // decrease. The event is raised explicitly on the next line.
            progressNumerator = 0;

            ProgressChangedEvent(this, new EventArgs());

            try
            {
                StartedEvent(this, new EventArgs());

                AlignWithExceptions(sleep, capture);
            }
            catch (InvalidOperationException ex) { TriggerErrorEvent(ex.Message); }
            catch (VerificationException ex) { TriggerErrorEvent(ex.Message); }
            catch (ApparentMalfunctionException ex) { TriggerErrorEvent(ex.Message); }
            catch (BoundaryException ex) { TriggerErrorEvent(ex.Message); }
            catch (TimeoutException ex) { TriggerErrorEvent(ex.Message); }
            catch (System.Net.Sockets.SocketException ex) { TriggerErrorEvent(ex.Message); }
            catch (ErraticDotDetectionException ex) { TriggerErrorEvent(ex.Message); }
            catch (TestPatternDisplayException ex) { TriggerErrorEvent(ex.Message); }
            catch (TooCloseToEdgeException ex) { TriggerErrorEvent(ex.Message); }
        }

        /// <summary>
        /// I initialize myself with the specified values.
        /// 
        /// <param name="testPatternDelay">I am the time to wait after switching between test patterns to assure that the switch is complete.</param>
        /// <param name="fixedTestPatternDisplayer">I display test patterns for the fixed projector.</param>
        /// <param name="unfixedProjectors">The unfixed projectors to align, identified by their text and test pattern displayers.</param>
        /// <param name="checkTooCloseToEdge">A predecate that evaluates whether or not the alignment target is too close to the screen boundary.</param>
        /// </summary>
        protected ManyProjectorAligner(TimeSpan testPatternDelay, ITestPatternDisplayer fixedTestPatternDisplayer, IDictionary<TextAndSocket, ITestPatternDisplayer> unfixedProjectors, Action<T> checkTooCloseToEdge)
        {
            if (fixedTestPatternDisplayer == null)
                throw new ArgumentNullException("fixedTestPatternDisplayer");

            if (unfixedProjectors == null)
                throw new ArgumentNullException("unfixedProjectors");

            if (checkTooCloseToEdge == null)
                throw new ArgumentNullException("checkTooCloseToEdge");

            // At least one unfixed projector is required, otherwise there would be nothing to
            // align.
            if (unfixedProjectors.Count() < 1)
                throw new ArgumentException("No unfixed projectors were provided", "unfixedProjectors");

            this.testPatternDelay = testPatternDelay;
            this.fixedTestPatternDisplayer = fixedTestPatternDisplayer;
            this.unfixedProjectors = unfixedProjectors;
            this.checkTooCloseToEdge = checkTooCloseToEdge;
        }

        private void AlignWithExceptions(Sleep sleep, Func<int, T> capture)
        {
            ForEachTestPatternDisplayerDo(tpd =>
            {
                if (!tpd.IsLampOn())
                {
                    throw new InvalidOperationException("Alignment failed because one of the lamps is not on");
                }

                ProgressNumerator += areLampsOnSeconds;
            });

            // Dousers are opened on every projector only after all lamps are confirmed on.
            ForEachTestPatternDisplayerDo(tpd => tpd.OpenDouser());
            sleep(TimeSpan.FromMilliseconds(500));   // Allow a short delay for the projectors to open their dousers before proceeding
            ProgressNumerator += openDousersSeconds;

            foreach (var kvp in unfixedProjectors)
            {
                // Unfixed projectors go black before the target is captured, so only the fixed
                // projector's dot is visible. The target uses 5 agreeing captures.
                kvp.Value.Display(TestPatternIdentifier.Black);
            }

            T target = default(T);
            DisplayDotActDisplayBlack(fixedTestPatternDisplayer, sleep, () => target = capture(5));

            checkTooCloseToEdge(target);

            TargetSetEvent(this, new EventArgs<T>(target));

            ProgressNumerator += setTargetSeconds;

            foreach (var kvp in unfixedProjectors)
            {
                AlignUnfixedProjector(sleep, capture, target, kvp.Key.Text, kvp.Key.Socket, kvp.Value);
            }

            ForEachTestPatternDisplayerDo(tpd => tpd.Turnoff());

            AllProjectorsAlignedSuccessfullyEvent(this, new EventArgs());
        }

        private void AlignUnfixedProjector(Sleep sleep, Func<int, T> capture, T target, string projectorText, ISocket socket, ITestPatternDisplayer testPatternDisplayer)
        {
            // Lens state is saved before any movement so that any failure, including a
            // verification failure or cancellation, puts this projector back. The exception is
            // then rethrown.
            IStateGuard stateGuard = CreateStateGuard(socket);
            stateGuard.Save();

            try
            {
                DisplayDotActDisplayBlack(testPatternDisplayer, sleep, () =>
                    {
                        MovementActiveEvent(this, new EventArgs());

                        try
                        {
                            int oldProgress = ProgressNumerator;

                            IUnfixedAligner unfixedAligner = CreateUnfixedAligner(capture, target, new Stepper(sleep, socket));
                            // Unfixed progress is added to the value captured before this aligner
                            // started, so each aligner's own 0-based count maps onto the overall
                            // bar.
                            unfixedAligner.ProgressChangedEvent += (s, e) => ProgressNumerator = oldProgress + unfixedAligner.ProgressNumerator;

                            unfixedAligner.Align();
                        }
                        finally
                        {
                            MovementInactiveEvent(this, new EventArgs());
                        }
                    });

                // The dot is checked twice against the target. The fixed projector's dot shows
                // whether the camera or fixed projector shifted, and the unfixed dot confirms the
                // aligned lens. Each check needs 3 agreeing captures.
                DisplayDotActDisplayBlack(fixedTestPatternDisplayer, sleep, () =>
                    {
                        if (!Verify(target, capture(3)))
                        {
                            throw new VerificationException();
                        }

                        ProgressNumerator += verifySeconds;
                    });

                DisplayDotActDisplayBlack(testPatternDisplayer, sleep, () =>
                    {
                        if (!Verify(target, capture(3)))
                        {
                            throw new VerificationException();
                        }

                        ProgressNumerator += verifySeconds;
                    });

                UnfixedProjectorAlignedEvent(this, new EventArgs<string>(projectorText));
            }
            catch (Exception)
            {
                stateGuard.Restore();

                throw;
            }
        }

        protected abstract bool Verify(T oldTarget, T current);

        internal abstract IUnfixedAligner CreateUnfixedAligner(Func<int, T> capture, T target, IStepper stepper);

        internal abstract IStateGuard CreateStateGuard(ISocket socket);

        /// <summary>
        /// Black is always restored in finally, so a failing action never leaves a dot showing that
        /// would confuse the next capture.
        /// </summary>
        private void DisplayDotActDisplayBlack(ITestPatternDisplayer testPatternDisplayer, Sleep sleep, Action action)
        {
            testPatternDisplayer.Display(TestPatternIdentifier.Alignment);
            try
            {
                sleep(testPatternDelay);
                ProgressNumerator += TestPatternTransitionSeconds;
                action();
            }
            finally
            {
                testPatternDisplayer.Display(TestPatternIdentifier.Black);
            }
        }

        private void TriggerErrorEvent(string message)
        {
            ErrorEvent(this, new EventArgs<string>(message));
        }

        private void ForEachTestPatternDisplayerDo(Action<ITestPatternDisplayer> action)
        {
            action(fixedTestPatternDisplayer);
            foreach (var kvp in unfixedProjectors)
            {
                action(kvp.Value);
            }
        }

        private int TestPatternTransitionSeconds
        {
            // Rounds the delay up to whole seconds unless the fraction is under 0.1. For example,
            // 1.2 s gives 2 and 1.05 s gives 1.
            get { return (int)(testPatternDelay.TotalSeconds + 0.9); }
        }

        private int NumProjectors
        {
            get { return unfixedProjectors.Count + 1; }
        }
    }

    public class CenterManyProjectorAligner : ManyProjectorAligner<Point>
    {
        /// <summary>
        /// I initialize myself with the specified values.
        /// 
        /// <param name="testPatternDelay">I am the time to wait after switching between test patterns to assure that the switch is complete.</param>
        /// <param name="fixedTestPatternDisplayer">I display test patterns for the fixed projector.</param>
        /// <param name="unfixedProjectors">The unfixed projectors to align, identified by their text and test pattern displayers.</param>
        /// <param name="checkTooCloseToEdge">A predecate that evaluates whether or not the alignment target is too close to the screen boundary.</param>
        /// </summary>
        public CenterManyProjectorAligner(TimeSpan testPatternDelay, ITestPatternDisplayer fixedTestPatternDisplayer, IDictionary<TextAndSocket, ITestPatternDisplayer> unfixedProjectors, Action<Point> checkTooCloseToEdge)
            : base(testPatternDelay, fixedTestPatternDisplayer, unfixedProjectors, checkTooCloseToEdge)
        {
        }

        protected override int UnfixedAlignerProgressDenominator
        {
            get { return CenterUnfixedAligner.ProgressDenominator; }
        }

        protected override bool Verify(Point oldTarget, Point current)
        {
            // Counts as verified when the dot lies within 5 units of the target by Euclidean
            // distance.
            return (current - oldTarget).Length < 5;
        }

        internal override IUnfixedAligner CreateUnfixedAligner(Func<int, Point> capture, Point target, IStepper stepper)
        {
            return new CenterUnfixedAligner(new CenterUnfixedOverseer(capture, stepper), target);
        }

        internal override IStateGuard CreateStateGuard(ISocket socket)
        {
            return new StateGuard(socket);
        }
    }

    /// <summary>
    /// I am a concrete subclass of UnfixedAligner that aligns by moving the dots to the center of the target.
    /// </summary>
    class CenterUnfixedAligner : IUnfixedAligner
    {
        static int CalibrationSeconds = 5;
        /// <summary>
        /// The weights fall from 4 to 1 because later iterations make smaller corrections. The sum
        /// is 10*(4+3+2+1) = 100, so ProgressDenominator is 2*5 + 100 = 110.
        /// </summary>
        static int[] IterationSeconds = new int[] {
            4,4,4,4,4,4,4,4,4,4,
            3,3,3,3,3,3,3,3,3,3,
            2,2,2,2,2,2,2,2,2,2,
            1,1,1,1,1,1,1,1,1,1
        };

        private ICenterUnfixedOverseer overseer;
        private Point target;

        /// <summary>
        /// I signal that the progress has been changed.
        /// </summary>
        public event EventHandler ProgressChangedEvent = delegate { };

        /// <summary>
        /// The denominator of progress.
        /// </summary>
        public static int ProgressDenominator
        {
            get { return 2 * CalibrationSeconds + IterationSeconds.Sum(); }
        }

        public int ProgressNumerator
        {
            get { return progressNumerator; }
            private set
            {
                progressNumerator = value;

                ProgressChangedEvent(this, new EventArgs());
            }
        }
        /// <summary>
        /// Starts at -1 so that the first assignment of 0 in Align still raises
        /// ProgressChangedEvent, because the setter raises on every assignment.
        /// </summary>
        private int progressNumerator = -1;

        public CenterUnfixedAligner(ICenterUnfixedOverseer overseer, Point target)
        {
            this.overseer = overseer;
            this.target = target;
        }

        public void Align()
        {
            ProgressNumerator = 0;

            overseer.X.InitiallyCalibrate();
            ProgressNumerator += CalibrationSeconds;

            Point current = overseer.Y.InitiallyCalibrate();
            ProgressNumerator += CalibrationSeconds;

            for (int iteration = 0; ; ++iteration)
            {
                // Each iteration has a progress weight, so the table length caps the loop. With 40
                // entries, the 41st pass throws instead of looping forever.
                if (IterationSeconds.Count() <= iteration)
                {
                    throw new TimeoutException("The alignment could not finish successfully.  Ensure that the camera is properly-positioned and the ILS is responding.  Adjust the focus and aperture settings of the camera to ensure it has a clear view of the dot.");
                }

                Vector targetOffset = target - current;
                int x;
                int y;
                try
                {
                    Vector point = overseer.SolveForSteps(targetOffset);
                    x = (int)point.X;
                    y = (int)point.Y;
                }
                catch (DivideByZeroException ex)
                {
                    throw new ApparentMalfunctionException(ex);
                }

                // Along this branch Y must finish by changing direction, after first moving toward
                // the target when the direction already matches. Every pass here ends with a
                // reversal on Y.
                if (overseer.IsGoingDown)
                {
                    if (overseer.Y.Direction == Math.Sign(y))
                    {
                        current = overseer.Y.MoveSameDirection(current, 1, y);
                    }

                    current = overseer.Y.ChangeDirection(current);
                }
                else
                {
                    // Done when each axis either needs no steps or needs exactly one step against
                    // its current direction. One step back would only cost a direction change, so
                    // the dot counts as on target.
                    if ((x == 0 || -overseer.X.Direction == x) && (y == 0 || -overseer.Y.Direction == y))
                    {
                        ProgressNumerator = ProgressDenominator;

                        return;
                    }
                    else if (Math.Abs(y) < Math.Abs(x))
                    {
                        current = MoveAllowedDirection(overseer.X, current, x);
                    }
                    else
                    {
                        current = MoveAllowedDirection(overseer.Y, current, y);
                    }
                }

                ProgressNumerator += IterationSeconds[iteration];
            }
        }

        private static Point MoveAllowedDirection(ICalibratedMover mover, Point current, int stepsToTarget)
        {
            Point after;

            if (mover.Direction == Math.Sign(stepsToTarget))
            {
                int absStepsToTarget = Math.Abs(stepsToTarget);
                // Moves only about four fifths of the distance, less one step, so the dot
                // approaches without overshooting. The result is kept at least 1. For example, 10
                // steps to target gives 10*4/5-1 = 7 steps, and 2 steps gives 0, which is raised
                // to 1.
                int sameDirectionSteps = absStepsToTarget * 4 / 5 - 1;
                sameDirectionSteps = Math.Max(1, sameDirectionSteps);

                // Under 6 steps to target, 5 captures must agree instead of 3, since a noisy
                // reading matters more when the dot is close.
                after = mover.MoveSameDirection(current, absStepsToTarget < 6 ? 5 : 3, sameDirectionSteps * Math.Sign(stepsToTarget));
            }
            else
            {
                after = mover.ChangeDirection(current);
            }

            return after;
        }
    }

    static class CenterCalculator
    {
        public static double CalculateCenter(IList<double> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            if (list.Count < 1)
                throw new ArgumentException("list must have a positive non-zero number of cells", "list");

            if (list.Count % 2 == 0)
                throw new ArgumentException("list must have an odd number of cells", "list");

            List<double> sortedList = new List<double>(list);
            sortedList.Sort();

            // Sets with more than two samples whose sample variance exceeds 15 are rejected as
            // erratic. Two or fewer samples are not checked.
            if (2 < sortedList.Count && 15 < CalculateVariance(sortedList))
            {
                throw new ErraticDotDetectionException();
            }

            // Returns the median. An odd count is enforced above, so the middle cell is one
            // sample. For example, {3, 9, 4} sorts to {3, 4, 9} and gives 4.
            return sortedList[sortedList.Count / 2];
        }

        private static double CalculateVariance(IEnumerable<double> values)
        {
            double average = values.Average();
            double sqr = values.Sum(v => (v - average) * (v - average));
            // Divides by n-1, which gives the sample variance. Callers reach this only with more
            // than two values, so the divisor is never zero.
            return sqr / (values.Count() - 1);
        }
    }

    /// <summary>
    /// I am an exception thrown when an alignment was not successful due to erratic dot detection.
    /// </summary>
    [Serializable]
    sealed class ErraticDotDetectionException : Exception
    {
        public ErraticDotDetectionException()
            : base("The dot detection is erratic.  Ensure the test pattern transition delay is correctly configured, the camera is pointed at the center of the screen, and the dot consistency gauge reads Good.")
        {
        }
    }

    [Serializable]
    public class ZenrolioIMBCheckException : Exception
    {
        public ZenrolioIMBCheckException()
            : base("One of the projectors is missing a Zenrolio IMB.  DuoAlign only supports projectors with Zenrolio IMBs installed.")
        {
        }
    }
}
