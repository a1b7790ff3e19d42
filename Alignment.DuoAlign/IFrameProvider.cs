using System;
using System.Drawing;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// An IFrameProvider represents an object that can be asked to provide images from a camera.  In the case of Duo-Align, this is the USB camera that
    /// is pointing at the same surface.
    /// </summary>
    public interface IFrameProvider
    {
        /// <summary>
        /// Called when a camera has taken a new image.
        /// </summary>
        event EventHandler<EventArgs<Bitmap>> NewFrameEvent;
    }
}
