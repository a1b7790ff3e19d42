using System;
using System.Threading;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// Calls refresh when no frame has arrived for Interval (three seconds). Each new frame resets
    /// the wait.
    /// </summary>
    class Refresher : Disposable
    {
        private static readonly TimeSpan Interval = new TimeSpan(0, 0, 3);

        private LoopThread loopThread;
        private Action refresh;
        private IFrameProvider frameProvider;

        private AutoResetEvent mainAutoResetEvent = new AutoResetEvent(false);

        public Refresher(Action refresh, IFrameProvider frameProvider)
        {
            if (refresh == null)
            {
                throw new ArgumentNullException("refresh");
            }
            else if (frameProvider == null)
            {
                throw new ArgumentNullException("frameProvider");
            }
            else
            {
                this.refresh = refresh;
                this.frameProvider = frameProvider;

                this.frameProvider.NewFrameEvent += this.OnNewFrameEvent;

                this.loopThread = new LoopThread(this.ToRepeat);
            }
        }

        /// <summary>
        /// Unsubscribes first so no frame can signal the event after it is disposed. The Set wakes
        /// a waiting loop; it comes before the close, because once the close is asked for the
        /// loop thread may dispose the event at any moment.
        /// </summary>
        public void CloseAndDispose()
        {
            this.CheckDisposed();

            this.frameProvider.NewFrameEvent -= this.OnNewFrameEvent;
            this.mainAutoResetEvent.Set();
            this.loopThread.CloseAsync(this.Dispose);
        }

        protected override void DisposeManaged()
        {
            this.mainAutoResetEvent.Dispose();
        }

        private void OnNewFrameEvent(object sender, EventArgs<System.Drawing.Bitmap> e)
        {
            // After CloseAndDispose, a frame still being delivered does not touch the event.
            if (this.loopThread.IsActive)
            {
                this.CheckDisposed();

                // Restart timer
                this.mainAutoResetEvent.Set();
            }
        }

        private void ToRepeat()
        {
            // WaitOne returns false only on timeout, meaning no frame arrived. The IsActive check
            // stops a refresh from starting during shutdown.
            if (!this.mainAutoResetEvent.WaitOne(Interval) && this.loopThread.IsActive)
            {
                this.refresh();
            }
        }
    }
}
