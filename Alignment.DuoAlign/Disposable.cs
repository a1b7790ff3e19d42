using System;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// I am the base of the classes that release their resources once, in DisposeManaged, and
    /// refuse further use after that.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private bool isDisposed;

        private object disposeMutex = new object();

        /// <summary>
        /// I run DisposeManaged on the first call only.
        /// </summary>
        public void Dispose()
        {
            lock (this.disposeMutex)
            {
                if (this.isDisposed)
                {
                    return;
                }

                this.isDisposed = true;
            }

            this.DisposeManaged();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// I release the managed resources.
        /// </summary>
        protected abstract void DisposeManaged();

        /// <summary>
        /// I throw ObjectDisposedException once I have been disposed.
        /// </summary>
        protected void CheckDisposed()
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }
    }
}
