/*
 * Wraps a camera provider and reduces its list of cameras to at most one current camera. Each
 * provider update recounts the cameras: exactly one counts as connected, and zero or several count
 * as none. Has-camera and no-camera events fire only when that state flips, and frames from the
 * current camera are raised again with this object as sender.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using FlyCapture2Managed;

namespace Alignment.DuoAlign.PointGrey
{
    public class SingleCamera : IFrameProvider
    {
        private Provider provider = new Provider();
        private object mutex = new object();
        private IFrameProvider camera;

        public SingleCamera()
        {
            this.provider.UpdatedEvent += (s, e) => OnUpdatedEvent();
        }

        public event EventHandler<EventArgs> InitializingEvent = (s, e) => { };

        public event EventHandler<EventArgs> RefreshingEvent = (s, e) => { };

        public event EventHandler<EventArgs> NoCameraEvent = (s, e) => { };

        public event EventHandler<EventArgs> HasCameraEvent = (s, e) => { };

        public event EventHandler<EventArgs<Bitmap>> NewFrameEvent = (s, e) => { };

        /// <summary>
        /// Clears the current camera and announces no camera before starting the provider, so
        /// listeners begin in the no-camera state and a later update that finds one camera raises
        /// HasCameraEvent.
        /// </summary>
        public void Initialize()
        {
            this.camera = null;
            this.NoCameraEvent(this, new EventArgs());
            this.InitializingEvent(this, new EventArgs());
            this.provider.Initialize();
        }

        public void CloseAsync(Action callback)
        {
            this.provider.CloseAsync(callback);
        }

        public void Refresh()
        {
            this.RefreshingEvent(this, new EventArgs());
            this.provider.Refresh();
        }

        private void OnUpdatedEvent()
        {
            lock (this.mutex)
            {
                IFrameProvider newCamera = null;
                var cameras = this.provider.Cameras;
                // Example: with two cameras plugged in, newCamera stays null, so a previously
                // connected camera produces NoCameraEvent.
                if (1 == cameras.Count)
                {
                    newCamera = cameras.Single();
                    newCamera.NewFrameEvent += (s, e) => this.NewFrameEvent(this, new EventArgs<Bitmap>(e.Arg));
                }

                var wasConnected = this.camera != null;
                var isConnected = newCamera != null;
                if (isConnected != wasConnected)
                {
                    if (isConnected)
                    {
                        this.HasCameraEvent(this, new EventArgs());
                    }
                    else
                    {
                        this.NoCameraEvent(this, new EventArgs());
                    }
                }

                this.camera = newCamera;
            }
        }
    }
}
