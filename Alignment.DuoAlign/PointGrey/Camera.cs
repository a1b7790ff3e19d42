/*
 * Wraps a FlyCapture2 camera, chosen by bus index, as an IFrameProvider. The constructor connects,
 * starts capture and hands ToRepeat to a LoopThread. Each ToRepeat call retrieves one buffer,
 * converts it to BGR and raises NewFrameEvent. CloseAsync asks the loop thread to close and stops
 * capture, and WaitForClose blocks until the loop thread's close callback signals
 * loopThreadFinished.
 */
using System;
using System.Drawing;

namespace Alignment.DuoAlign.PointGrey
{
    internal class Camera : Disposable, IFrameProvider
    {
        private FlyCapture2Managed.ManagedCameraBase cameraBase;

        private LoopThread loopThread;

        //
        // Public events
        //

        public event EventHandler<EventArgs<Bitmap>> NewFrameEvent = (s, e) => { };

        //
        // Public constructors
        //

        public Camera(FlyCapture2Managed.ManagedBusManager busManager, uint index)
        {
            if (busManager == null)
            {
                throw new ArgumentNullException("busManager");
            }

            var pgrGuid = busManager.GetCameraFromIndex(index);

            // GigE cameras get the GigE-specific managed class; every other interface type uses
            // the generic ManagedCamera.
            if (FlyCapture2Managed.InterfaceType.GigE ==
                busManager.GetInterfaceTypeFromGuid(pgrGuid))
            {
                this.cameraBase = new FlyCapture2Managed.ManagedGigECamera();
            }
            else
            {
                this.cameraBase = new FlyCapture2Managed.ManagedCamera();
            }

            this.cameraBase.Connect(pgrGuid);
            this.cameraBase.StartCapture();

            this.loopThread = new LoopThread(this.ToRepeat);
        }

        //
        // Public methods
        //

        public void CloseAsync()
        {
            this.CheckDisposed();

            // A loop thread that is no longer active counts as already closed, so a second call
            // throws.
            if (!this.loopThread.IsActive)
            {
                throw new InvalidOperationException("Cannot close the camera twice");
            }

            this.loopThread.CloseAsync(() => this.loopThreadFinished.Set());

            try
            {
                this.cameraBase.StopCapture();
            }
            catch (FlyCapture2Managed.FC2Exception)
            {
                // If the camera is disconnected, then StopCapture() throws.
            }
        }

        public void WaitForClose()
        {
            this.CheckDisposed();

            // loopThreadFinished is an auto-reset event, so one signal releases one WaitForClose
            // call; a later call waits for a new signal.
            this.loopThreadFinished.WaitOne();
        }

        //
        // Protected methods
        //

        private System.Threading.AutoResetEvent loopThreadFinished = new System.Threading.AutoResetEvent(false);

        protected override void DisposeManaged()
        {
            this.loopThreadFinished.Dispose();

            this.cameraBase.Dispose();
            this.cameraBase = null;
        }

        //
        // Private methods
        //

        private void ToRepeat()
        {
            // An FC2Exception from retrieval or conversion skips that pass without raising the
            // event.
            try
            {
                // Both images are disposed at the end of each pass, after the event handlers have
                // returned.
                using (var image = new FlyCapture2Managed.ManagedImage())
                {
                    // Ensure that the image buffer is filled
                    this.cameraBase.RetrieveBuffer(image);

                    using (var target = new FlyCapture2Managed.ManagedImage())
                    {
                        // Set target format
                        var targetFormat =
                            FlyCapture2Managed.PixelFormat.PixelFormatBgr;

                        // Convert the image's format to image target's format
                        image.Convert(targetFormat, target);

                        // Call event
                        this.NewFrameEvent(this, new EventArgs<Bitmap>(
                            Image.Clone(target.bitmap)));
                    }
                }
            }
            catch (FlyCapture2Managed.FC2Exception)
            {
            }
        }
    }
}
