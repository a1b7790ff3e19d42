/*
 * Runs an action over and over on its own thread from construction until CloseAsync is called,
 * then calls the close callback on that same thread.
 */
using System;
using System.Threading;

namespace Alignment.DuoAlign
{
    internal class LoopThread
    {
        private Action toRepeat;
        private Thread thread;
        private Action closeCallback;

        public LoopThread(Action toRepeat)
        {
            this.toRepeat = toRepeat;
            this.thread = new Thread(this.Loop);
            this.thread.Start();
        }

        public bool IsActive
        {
            get
            {
                return null == this.closeCallback;
            }
        }

        /// <summary>
        /// Returns at once; the loop sees the callback only after the current call of the action
        /// ends, so the callback may run later.
        /// </summary>
        public void CloseAsync(Action callback)
        {
            if (!this.IsActive) { throw new InvalidOperationException("Cannot close the thread twice"); }
            this.closeCallback = callback;
        }

        private void Loop()
        {
            while (this.closeCallback == null)
            {
                this.toRepeat();
            }

            this.closeCallback();
        }
    }
}
