/*
 * Runs a dot detector on every frame from an IFrameProvider and republishes the result as four
 * events. When detection succeeds it raises one event with the frame and its dot and another with
 * the dot alone. When the detector throws NoDetectableDotException it raises one event with the
 * frame alone and a bare notification.
 */
using System;
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;

namespace Alignment.DuoAlign
{
    public class FrameAndDotProvider : IDotProvider
    {
        private Func<Bitmap, Point> detectDot;

        //
        // Public events
        //

        public event EventHandler<EventArgs<Bitmap, Point>> NewFrameWithDotEvent = (s, e) => { };

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw NullReferenceException.
        /// </summary>
        public event EventHandler<EventArgs<Bitmap>> NewFrameWithoutDotEvent = (s, e) => { };

        public event EventHandler<EventArgs<Point>> NewDotEvent = (s, e) => { };

        public event EventHandler<EventArgs> NoDotEvent = (s, e) => { };

        //
        // Public constructors
        //

        public FrameAndDotProvider(Func<Bitmap, Point> detectDot, IFrameProvider frameProvider)
        {
            if (detectDot == null)
            {
                throw new ArgumentNullException("detectDot");
            }

            if (frameProvider == null)
            {
                throw new
                    ArgumentNullException("frameProvider");
            }

            this.detectDot = detectDot;
            frameProvider.NewFrameEvent += (s, e) => this.OnNewFrameEvent(e.Arg);
        }

        //
        // Private methods
        //

        private void OnNewFrameEvent(Bitmap frame)
        {
            try
            {
                // On success the frame-and-dot event is raised before the dot-only event, so a
                // DotCapturer listening to NewDotEvent is signalled last.
                var theDot = this.detectDot(frame);
                this.NewFrameWithDotEvent(this, new EventArgs<Bitmap, Point>(frame, theDot));
                this.NewDotEvent(this, new EventArgs<Point>(theDot));
            }
            catch (NoDetectableDotException)
            {
                this.NewFrameWithoutDotEvent(this, new EventArgs<Bitmap>(frame));
                this.NoDotEvent(this, new EventArgs());
            }
        }
    }
}
