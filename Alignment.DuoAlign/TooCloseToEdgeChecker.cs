using System;
using System.Windows;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// Determines whether the given point is acceptable to be alignable (i.e. not too close to close to the edge of the camera view).
    /// The internal algorithm uses any given bitmap to determine the size.
    /// </summary>
    public class TooCloseToEdgeChecker
    {
        /// <summary>
        /// This keeps a 10% margin on each side. For example, a 1280x960 frame gives X=128, Y=96,
        /// Width=1024, Height=768.
        /// </summary>
        const double Multiplier = .1;
        private System.Drawing.Size size;
        private Rect acceptable;

        /// <summary>
        /// Initializes a new instance of the <see cref="TooCloseToEdgeChecker"/> class given an IFrameProvider, which is used to determine the size of the camera.
        /// </summary>
        /// <param name="frameProvider">The object to provide images for this class.</param>
        public TooCloseToEdgeChecker(IFrameProvider frameProvider)
        {
            if (frameProvider == null)
            {
                throw new ArgumentNullException("frameProvider");
            }

            this.HasAcceptable = false;

            frameProvider.NewFrameEvent +=
                (s, e) =>
                {
                    // size follows every frame, but the acceptable rectangle is computed only from
                    // the first frame. A later change in resolution does not move it.
                    this.size = e.Arg.Size;

                    if (!this.HasAcceptable)
                    {
                        this.HasAcceptable = true;

                        this.acceptable.X = this.size.Width * Multiplier;
                        this.acceptable.Y = this.size.Height * Multiplier;
                        this.acceptable.Width = this.size.Width * (1.0 - Multiplier) - this.acceptable.X;
                        this.acceptable.Height = this.size.Height * (1.0 - Multiplier) - this.acceptable.Y;
                    }
                };
        }

        /// <summary>
        /// Gets a value indicating whether this TooCloseToEdgeChecker has the size of an image, which is needed to make indications as to whether points are
        /// too close to the edge.
        /// </summary>
        public bool HasAcceptable
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the rectangle such that no point outside of this rectangle can be considered acceptable (i.e. not too close to close to the edge).
        /// This property is only valid if at least one image has already been taken.
        /// </summary>
        /// <exception cref="InvalidOperationException">This object has not been initialized; see the HasAcceptable property.</exception>
        public Rect Acceptable
        {
            get
            {
                if (!this.HasAcceptable)
                {
                    throw new InvalidOperationException("We have not received a frame yet");
                }

                return this.acceptable;
            }
        }

        /// <summary>
        /// Checks whether the given point is acceptable to be alignable (i.e. not too close to close to the edge of the camera view).
        /// </summary>
        /// <param name="point">The point to test.</param>
        public void Check(Point point)
        {
            // Throws InvalidOperationException if no frame has arrived yet. Rect.Contains counts a
            // point on the border as inside.
            if (!this.Acceptable.Contains(point))
            {
                throw new TooCloseToEdgeException();
            }
        }
    }
}
