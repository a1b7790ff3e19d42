/*
 * Keeps a list of FlyCapture2 cameras found on the bus and rebuilds it on demand. Refresh closes
 * the current cameras on a background thread, then enumerates the bus again and adds a Camera for
 * each index that opens, raising UpdatedEvent when done. A flag guarded by mutex stops refreshes
 * from overlapping, and CloseAsync waits for that flag before closing everything and running its
 * callback. Cameras hands out a copied list typed as IFrameProvider. Initialize raises
 * UpdatedEvent once before the first refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FlyCapture2Managed;

namespace Alignment.DuoAlign.PointGrey
{
    sealed class Provider
    {
        /// <summary>
        /// Set under mutex when a refresh or close begins, and cleared by UpdateCameras once the
        /// camera list has been rebuilt.
        /// </summary>
        private bool isRefreshing;
        private ICollection<Camera> cameras;

        public event EventHandler<EventArgs> UpdatedEvent
        {
            add { eventImplementation += value; }
            remove { eventImplementation -= value; }
        }
        /// <summary>
        /// Starts with an empty delegate so it can be raised without a null check.
        /// </summary>
        private event EventHandler<EventArgs> eventImplementation = delegate { };

        private object mutex = new object();

        public Provider()
        {
            this.cameras = new LinkedList<Camera>();
        }

        public void Initialize()
        {
            eventImplementation(this, new EventArgs());

            this.Refresh();
        }

        public void CloseAsync(Action callback)
        {
            lock (mutex)
            {
                // The lock is held while this waits in 100 ms steps. The flag is cleared by
                // UpdateCameras, which does not take the lock, so the wait can end. Claiming the
                // flag afterwards keeps any new refresh from starting.
                while (this.isRefreshing)
                {
                    Thread.Sleep(100);
                }

                this.isRefreshing = true;
            }

            CloseAllCamerasAsync(
                () =>
                {
                    eventImplementation(this, new EventArgs());

                    callback();
                });
        }

        /// <summary>
        /// Builds a new list on each get, so later changes to the internal list do not alter what a
        /// caller already holds.
        /// </summary>
        public ICollection<IFrameProvider> Cameras
        {
            get
            {
                ICollection<IFrameProvider> frameProviders = new LinkedList<IFrameProvider>();

                foreach (var camera in cameras)
                {
                    frameProviders.Add(camera);
                }

                return frameProviders;
            }
        }

        public void Refresh()
        {
            bool refreshing;

            lock (this.mutex)
            {
                // Reads and claims the flag in one locked step, so a call that finds a refresh
                // already running does nothing.
                refreshing = this.isRefreshing;
                this.isRefreshing = true;
            }

            if (!refreshing)
            {
                try
                {
                    Action act = () =>
                    {
                        using (var busManager = new ManagedBusManager())
                        {
                            var maximumIndex = busManager.GetNumOfCameras();

                            // An index whose camera fails with FC2Exception is skipped, so the
                            // list can hold fewer cameras than the bus reports.
                            for (uint index = 0; index < maximumIndex; ++index)
                            {
                                try
                                {
                                    this.cameras.Add(new Camera(busManager, index));
                                }
                                catch (FC2Exception)
                                {
                                }
                            }
                        }

                        this.UpdateCameras();
                    };

                    // The new cameras are enumerated only after the old ones have been closed and
                    // disposed on the background thread. A bus that fails there leaves an empty
                    // list and clears the flag, as below.
                    this.CloseAllCamerasAsync(
                        () =>
                        {
                            try
                            {
                                act();
                            }
                            catch (FC2Exception)
                            {
                                this.cameras.Clear();
                                this.UpdateCameras();
                            }
                        });
                }
                catch (FC2Exception)
                {
                    this.cameras.Clear();
                    this.UpdateCameras();
                }
            }
        }

        /// <summary>
        /// Every camera is asked to close before any wait, so they close in parallel. The thread
        /// then waits for and disposes each one in turn, empties the list and runs the callback on
        /// that thread.
        /// </summary>
        private void CloseAllCamerasAsync(Action closeAllCamerasCallback)
        {
            foreach (var camera in this.cameras)
            {
                camera.CloseAsync();
            }

            new Thread(
                () =>
                {
                    foreach (var camera in this.cameras)
                    {
                        camera.WaitForClose();
                        camera.Dispose();
                    }

                    this.cameras.Clear();

                    closeAllCamerasCallback();
                }).Start();
        }

        private void UpdateCameras()
        {
            this.isRefreshing = false;

            eventImplementation(this, new EventArgs());
        }
    }
}
