/*
 * Turns the dot positions pushed by an IDotProvider into a blocking call that returns one combined
 * position. The NewDotEvent handler stores each dot in nextDot and signals autoResetEvent. Capture
 * waits on that event once per frame and passes the collected X and Y values to CenterCalculator.
 * Cancel, called from another thread, wakes a waiting capture so that it throws
 * OperationCanceledException.
 */
using System;
using System.Threading;
using System.Windows;
using System.Collections.Generic;

namespace Alignment.DuoAlign
{
    public class DotCapturer : Disposable
    {
        private IDotProvider dotProvider;

        private TimeSpan timeout;

        private Point nextDot;

        /// <summary>
        /// Set by Cancel and never cleared, so once it is set every later capture on this instance
        /// throws.
        /// </summary>
        private bool isCanceled;

        private AutoResetEvent autoResetEvent = new AutoResetEvent(false);

        //
        // Constructors
        //

        public DotCapturer(IDotProvider dotProvider, TimeSpan timeout)
        {
            if (dotProvider == null)
            {
                throw new ArgumentNullException("dotProvider");
            }

            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout", "timeout must be greater than zero");
            }

            this.dotProvider = dotProvider;
            this.timeout = timeout;

            this.dotProvider.NewDotEvent += this.OnNewDotEvent;
        }

        //
        // Public methods
        //

        public void Cancel()
        {
            this.CheckDisposed();

            this.isCanceled = true;
            // Signalling wakes a capture blocked in WaitOne, so it checks the flag and throws
            // instead of waiting for a dot or the timeout.
            this.autoResetEvent.Set();
        }

        public Point Capture(int numFrames)
        {
            this.CheckDisposed();

            if (numFrames < 1)
            {
                throw new ArgumentOutOfRangeException("numFrames", "numFrames must be positive and non-zero");
            }

            if (numFrames % 2 == 0)
            {
                throw new ArgumentException("numFrames must be an odd number", "numFrames");
            }

            // The first dot after the call is captured and dropped, so the numFrames samples below
            // come only from later dots.
            this.CaptureVeryNextDot();

            var xvals = new List<double>();
            var yvals = new List<double>();

            for (int i = 0; i < numFrames; i++)
            {
                var coordinates = this.CaptureVeryNextDot();

                xvals.Add(coordinates.X);
                yvals.Add(coordinates.Y);
            }

            // Each list holds exactly numFrames values, which is always an odd count.
            return new Point(CenterCalculator.CalculateCenter(xvals), CenterCalculator.CalculateCenter(yvals));
        }

        //
        // Protected methods
        //

        protected override void DisposeManaged()
        {
            this.dotProvider.NewDotEvent -= this.OnNewDotEvent;
            this.autoResetEvent.Dispose();
        }

        //
        // Private methods
        //

        private void OnNewDotEvent(object s, EventArgs<Point> e)
        {
            try
            {
                this.CheckDisposed();

                this.nextDot = e.Arg;
                this.autoResetEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // We would get an ObjectDisposedException if the autoResetEvent has been disposed.
                this.dotProvider.NewDotEvent -= this.OnNewDotEvent;
            }
        }

        private Point CaptureVeryNextDot()
        {
            this.CheckCanceled();

            // Clearing the event drops any signal left by a dot that arrived before this call, so
            // the returned dot is one raised after the wait starts.
            this.autoResetEvent.Reset();

            var timestep = TimeSpan.FromMilliseconds(100);
            var elapsed = TimeSpan.Zero;

            // Elapsed time counts whole 100 ms waits only, so a 20 s timeout allows up to 200
            // waits before TimeoutException.
            while (elapsed < this.timeout)
            {
                if (this.autoResetEvent.WaitOne(timestep))
                {
                    this.CheckCanceled();

                    // Must pass a local variable as the name in case someone
                    // changes the dot before consuming it.
                    var localNextDot = this.nextDot;

                    return localNextDot;
                }

                elapsed += timestep;
            }

            throw new TimeoutException("Alignment timed-out waiting for frames.  Ensure that the camera is connected.");
        }

        private void CheckCanceled()
        {
            if (this.isCanceled)
            {
                throw new OperationCanceledException("The capturing of the next dot was canceled");
            }
        }
    }
}
