/*
 * Keeps the latest camera frame and optional dot position from a FrameAndDotProvider and renders
 * annotated copies on request. Provider events swap the stored frame under a lock and then raise
 * NewFrameEvent; each public Display method snapshots frame and dot under the same lock and draws
 * on that snapshot outside it. Rendering fits the frame to the control size, shades outside an
 * acceptable rectangle, marks the dot with a red circle and the target with a green one, or crops
 * around dot and target before scaling. Every bitmap given to the display callback is disposed
 * once the callback returns, so callers must not keep it.
 */
#region using

using System;
using System.Drawing;
using System.Windows;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

#endregion using

namespace Alignment.DuoAlign.Interactive
{
    internal class FrameDisplayer : Disposable
    {
        #region Event

        public event EventHandler<EventArgs> NewFrameEvent = ((s, e) => { });

        #endregion

        #region Fields

        /// <summary>
        /// Circle radii in pixels of the bitmap being drawn on, which is usually the scaled one, so
        /// the circles keep a fixed on-screen size.
        /// </summary>
        private const int TargetRadius = 18;
        private const int CurrentRadius = 25;

        private bool hasDot;
        private Point dot;
        private Bitmap rawFrame;
        /// <summary>
        /// Guards hasDot, dot and rawFrame together, so a snapshot never pairs one frame with
        /// another frame's dot.
        /// </summary>
        private readonly object mutex = new object();

        #endregion

        #region Constructors

        public FrameDisplayer(FrameAndDotProvider frameAndDotProvider)
        {
            if (frameAndDotProvider == null)
            {
                throw new ArgumentNullException("frameAndDotProvider");
            }
            frameAndDotProvider.NewFrameWithoutDotEvent +=
                ((s, e) => OnNewFrameWithoutDotEvent(e.Arg));

            frameAndDotProvider.NewFrameWithDotEvent +=
                ((s, e) => OnNewFrameWithDotEvent(e.Arg0, e.Arg1));
        }

        #endregion Constructors

        #region Methods

        public void DisplayWithBoundary(Action<Bitmap> display, Size controlSize, Rect acceptable)
        {
            CheckDisposed();
            ActWithThreadSafety((hasCurrent, current, rawFrame) =>
                DisplayWithBoundary(display, controlSize, rawFrame, acceptable, hasCurrent, current));
        }

        /// <summary>
        /// The target is given in raw frame coordinates, like the acceptable rectangle, and is
        /// scaled together with the frame.
        /// </summary>
        public void DisplayWithBoundary(Action<Bitmap> display, Size controlSize, Rect acceptable, Point target)
        {
            CheckDisposed();
            ActWithThreadSafety((hasCurrent, current, rawFrame) =>
                DisplayWithBoundary(display, controlSize, rawFrame, acceptable, hasCurrent, current, target));
        }

        public void DisplayPlain(Action<Bitmap> display, Size controlSize)
        {
            CheckDisposed();
            ActWithThreadSafety((hasCurrent, current, rawFrame) =>
                Display(display, controlSize, rawFrame, hasCurrent, current));
        }

        public void DisplayWithZoom(Action<Bitmap> display, Size controlSize, Point target)
        {
            CheckDisposed();
            ActWithThreadSafety((hasCurrent, current, rawFrame) =>
                DisplayWithZoom(display, controlSize, rawFrame, hasCurrent, current, target));
        }

        protected override void DisposeManaged()
        {
            // Under the lock, so a frame arriving on the camera thread is not replaced or cloned
            // while it is disposed.
            lock (mutex)
            {
                if (rawFrame != null)
                {
                    rawFrame.Dispose();
                }
            }
        }

        /// <summary>
        /// A frame without a dot clears hasDot but leaves the old dot value in place; readers check
        /// hasDot before using it.
        /// </summary>
        private void OnNewFrameWithoutDotEvent(Bitmap newRawFrame)
        {
            lock (mutex)
            {
                hasDot = false;
                ReplaceRawFrame(newRawFrame);
            }
            // Raised after the lock is released, so subscribers that call a Display method do
            // their drawing without holding up the provider's next frame.
            NewFrameEvent(this, new EventArgs());
        }

        private void OnNewFrameWithDotEvent(Bitmap newRawFrame, Point newDot)
        {
            lock (mutex)
            {
                hasDot = true;
                dot = newDot;
                ReplaceRawFrame(newRawFrame);
            }
            NewFrameEvent(this, new EventArgs());
        }

        /// <summary>
        /// Disposes the previously stored bitmap before storing the result of
        /// Alignment.Image.Clone; callers already hold mutex.
        /// </summary>
        private void ReplaceRawFrame(Bitmap newRawFrame)
        {
            if (rawFrame != null)
            {
                rawFrame.Dispose();
            }
            rawFrame = Alignment.Image.Clone(newRawFrame);
        }

        /// <summary>
        /// Only the copying happens under the lock; the action, which may scale and draw, runs
        /// outside it so incoming frames are not blocked while drawing.
        /// </summary>
        private void ActWithThreadSafety(Action<bool, Point, Bitmap> action)
        {
            var copyHasDot = false;
            Point copyDot = default(Point);
            Bitmap copyRawFrame = null;

            lock (mutex)
            {
                copyHasDot = hasDot;
                copyDot = dot;
                copyRawFrame = Alignment.Image.Clone(rawFrame);
            }

            try
            {
                action(copyHasDot, copyDot, copyRawFrame);
            }
            finally
            {
                // The snapshot is disposed even if the action or the display callback throws.
                copyRawFrame.Dispose();
            }
        }

        private static void DisplayWithBoundary(Action<Bitmap> display, Size controlSize, Bitmap unscaledFrame, Rect acceptable, bool hasCurrent, Point unscaledCurrent, Point unscaledTarget)
        {
            CorrectAspectRatioScaleAndAct(scaledFrame =>
            {
                // The target circle is drawn before the boundary shading, so a target outside the
                // acceptable area ends up under the tint.
                DrawTargetPoint(scaledFrame, Scale(unscaledFrame.Size, scaledFrame.Size, unscaledTarget));
                DisplayWithBoundary(display, scaledFrame, Scale(unscaledFrame.Size, scaledFrame.Size, acceptable), hasCurrent, Scale(unscaledFrame.Size, scaledFrame.Size, unscaledCurrent));
            }, controlSize, unscaledFrame);
        }

        private static void DisplayWithBoundary(Action<Bitmap> display, Size controlSize, Bitmap unscaledFrame, Rect acceptable, bool hasCurrent, Point unscaledCurrent)
        {
            CorrectAspectRatioScaleAndAct(scaledFrame =>
            {
                DisplayWithBoundary(display, scaledFrame, Scale(unscaledFrame.Size, scaledFrame.Size, acceptable), hasCurrent, Scale(unscaledFrame.Size, scaledFrame.Size, unscaledCurrent));
            }, controlSize, unscaledFrame);
        }

        private static void DisplayWithBoundary(Action<Bitmap> display, Bitmap frame, Rect acceptable, bool hasCurrent, Point current)
        {
            // Shading goes on before the current-dot circle, so the dot stays untinted on top.
            DrawBoundary(frame, acceptable);
            if (hasCurrent)
            {
                DrawCurrentPoint(frame, current);
            }
            display(frame);
        }

        private static void Display(Action<Bitmap> display, Size controlSize, Bitmap unscaledFrame, bool hasCurrent, Point unscaledCurrent)
        {
            // Without a dot the snapshot is handed over at its original size, without fitting to
            // controlSize.
            if (!hasCurrent)
            {
                display(unscaledFrame);
                return;
            }
            CorrectAspectRatioScaleAndAct(scaledFrame =>
            {
                DrawCurrentPoint(scaledFrame, Scale(unscaledFrame.Size, scaledFrame.Size, unscaledCurrent));
                display(scaledFrame);
            }, controlSize, unscaledFrame);
        }

        private static void DisplayWithZoom(Action<Bitmap> display, Size controlSize, Bitmap rawFrame, bool hasCurrent, Point rawCurrent, Point rawTarget)
        {
            // Without a dot there is nothing to zoom between, so the whole frame is fitted and
            // only the target is marked.
            if (!hasCurrent)
            {
                CorrectAspectRatioScaleAndAct(scaledFrame =>
                {
                    DrawTargetPoint(scaledFrame, Scale(rawFrame.Size, scaledFrame.Size, rawTarget));
                    display(scaledFrame);
                }, controlSize, rawFrame);
                return;
            }
            // The cut region is the bounding box of dot and target plus 150 raw pixels on each
            // side, clamped to the frame: in a 640x480 frame, dot (100,200) and target (300,250)
            // give X clamped from -50 to 0, width 450, Y 50, height 350.
            var margin = new Thickness(150);
            var cutRegion = new Rect();
            cutRegion.X = Math.Min(rawCurrent.X, rawTarget.X) - margin.Left;
            cutRegion.X = Math.Max(0, cutRegion.X);
            cutRegion.Width = Math.Max(rawCurrent.X, rawTarget.X) + margin.Right - cutRegion.X;
            cutRegion.Width = Math.Min(cutRegion.Width, rawFrame.Width - cutRegion.X);
            cutRegion.Y = Math.Min(rawCurrent.Y, rawTarget.Y) - margin.Top;
            cutRegion.Y = Math.Max(0, cutRegion.Y);
            cutRegion.Height = Math.Max(rawCurrent.Y, rawTarget.Y) + margin.Bottom - cutRegion.Y;
            cutRegion.Height = Math.Min(cutRegion.Height, rawFrame.Height - cutRegion.Y);

            CutScaleAddCirclesAndDisplay(display, controlSize, rawFrame, cutRegion, rawCurrent, rawTarget);
        }

        #endregion Methods

        #region Static Methods

        /// <summary>
        /// Maps a point proportionally between two sizes: (320,240) from 640x480 to 533x400 becomes
        /// about (266.5,200).
        /// </summary>
        private static Point Scale(System.Drawing.Size unscaledSize, System.Drawing.Size scaledSize, Point unscaledPoint)
        {
            return new Point(
                unscaledPoint.X * scaledSize.Width / unscaledSize.Width,
                unscaledPoint.Y * scaledSize.Height / unscaledSize.Height);
        }

        private static Rect Scale(System.Drawing.Size unscaledSize, System.Drawing.Size scaledSize, Rect unscaledRect)
        {
            // The double cast keeps the integer Drawing sizes from truncating the scale factor.
            var xScale = (double)scaledSize.Width / unscaledSize.Width;
            var yScale = (double)scaledSize.Height / unscaledSize.Height;
            return new Rect
            {
                X = unscaledRect.X * xScale,
                Width = unscaledRect.Width * xScale,
                Y = unscaledRect.Y * yScale,
                Height = unscaledRect.Height * yScale
            };
        }

        /// <summary>
        /// Shrinks controlSize along one axis so the result has the frame's aspect ratio and fits
        /// inside the control: a 640x480 frame in an 800x400 control becomes about 533x400, and in
        /// a 400x400 control becomes 400x300.
        /// </summary>
        private static void CorrectAspectRatioScaleAndAct(Action<Bitmap> action, Size controlSize, Bitmap unscaled)
        {
            var originalRatio = AspectRatio(unscaled.Size);
            var correctedSize = controlSize;
            var controlRatio = AspectRatio(correctedSize);
            if (controlRatio < originalRatio)
            {
                correctedSize.Height = correctedSize.Width / originalRatio;
            }
            else
            {
                correctedSize.Width = correctedSize.Height * originalRatio;
            }

            ScaleAndAct(action, correctedSize, unscaled);
        }

        private static void ScaleAndAct(Action<Bitmap> action, Size scaledSize, Bitmap unscaled)
        {
            // Convert.ToInt32 rounds the fitted size to the nearest whole pixel, so 533.33 becomes
            // 533.
            using (var scaled = new Bitmap(Convert.ToInt32(scaledSize.Width), Convert.ToInt32(scaledSize.Height)))
            {
                using (var graphics = Graphics.FromImage(scaled))
                {
                    graphics.DrawImage(unscaled, new Rectangle(new System.Drawing.Point(0, 0), scaled.Size));
                } // MUST still call dispose on graphics
                // The Graphics is disposed before the action runs; the drawing helpers open their
                // own Graphics on the same bitmap.
                action(scaled);
            } // MUST still call dispose on scaled
        }

        /// <summary>
        /// Grows the minimum region to the control's aspect ratio, first evenly on both sides, then
        /// shifting toward the left or top when the far edge hits the frame. With a 1280-wide
        /// frame, region X 1000, width 280 and a needed width of 700: expanding by 210 gives X 790,
        /// width 490; the frame edge caps it there, so the remaining 210 move X to 580, width 700.
        /// </summary>
        private static void CutScaleAddCirclesAndDisplay(Action<Bitmap> display, Size controlSize, Bitmap frame, Rect minimumRegion, Point dot, Point target)
        {
            var controlRatio = AspectRatio(controlSize);
            var region = minimumRegion;
            double wider, taller;
            // A region narrower than the control ratio is widened; otherwise it is made taller.
            if (AspectRatio(region.Size) < controlRatio)
            {
                wider = controlRatio * region.Height; // wider / region.Height = controlRatio, so wider = controlRatio * region.Height
                region = ExpandRegionLeft(region, (wider - region.Width) / 2.0);
                region.Width = Math.Min(frame.Width - region.Left, wider);
                region = ExpandRegionLeft(region, wider - region.Width);
            }
            else
            {
                taller = region.Width / controlRatio; // region.Width / taller = controlRatio, so taller = region.Width / controlRatio
                region = ExpandRegionUp(region, (taller - region.Height) / 2.0);
                region.Height = Math.Min(frame.Height - region.Top, taller);
                region = ExpandRegionUp(region, taller - region.Height);
            }

            var rounded = new Rectangle();
            // Flooring the origin and ceiling the size keeps the whole fractional region inside
            // the integer rectangle that is cut.
            rounded.X = DownRound(region.X);
            rounded.Y = DownRound(region.Y);
            rounded.Width = UpRound(region.Width);
            rounded.Height = UpRound(region.Height);
            using (var cut = new Bitmap(rounded.Width, rounded.Height))
            {
                using (var graphics = Graphics.FromImage(cut))
                {
                    graphics.DrawImage(frame,
                        0, 0,
                        rounded,
                        GraphicsUnit.Pixel);
                } // MUST still call dispose on graphics
                // The cut bitmap has the same size as rounded, so TransformToRegion only shifts
                // dot and target to coordinates relative to the cut.
                ScaleAddPointsAndDisplay(display, controlSize, cut, TransformToRegion(dot, rounded, cut.Size), TransformToRegion(target, rounded, cut.Size));
            } // MUST still call dispose on cut
        }

        private static void ScaleAddPointsAndDisplay(Action<Bitmap> display, Size controlSize, Bitmap unscaled, Point current, Point target)
        {
            // The cut already has about the control's aspect ratio, so it is scaled straight to
            // controlSize instead of going through CorrectAspectRatioScaleAndAct.
            ScaleAndAct(scaled =>
            {
                DrawTargetPoint(scaled, Scale(unscaled.Size, scaled.Size, target));
                DrawCurrentPoint(scaled, Scale(unscaled.Size, scaled.Size, current));
                display(scaled);
            }, controlSize, unscaled);
        }

        private static double AspectRatio(System.Drawing.Size size)
        {
            return (double)size.Width / size.Height;
        }

        private static double AspectRatio(System.Windows.Size size)
        {
            return size.Width / size.Height;
        }

        /// <summary>
        /// Moves the left edge left by up to desiredExpansion, stopping at 0, while the right edge
        /// stays put; ExpandRegionUp does the same for the top edge.
        /// </summary>
        private static Rect ExpandRegionLeft(Rect old, double desiredExpansion)
        {
            var retVal = old;
            retVal.X = Math.Max(0, old.X - desiredExpansion);
            retVal.Width = old.Right - retVal.Left;
            return retVal;
        }

        private static Rect ExpandRegionUp(Rect old, double desiredExpansion)
        {
            var retVal = old;
            retVal.Y = Math.Max(0, old.Y - desiredExpansion);
            retVal.Height = old.Bottom - retVal.Top;
            return retVal;
        }

        private static int UpRound(double toRound)
        {
            return Convert.ToInt32(Math.Ceiling(toRound));
        }

        private static int DownRound(double toRound)
        {
            return Convert.ToInt32(Math.Floor(toRound));
        }

        /// <summary>
        /// Subtracts the region's top-left corner, then scales by region size over newSize; with
        /// equal sizes, dot (1100,200) in a region starting at (580,50) becomes (520,150).
        /// </summary>
        private static Point TransformToRegion(Point oldPoint, Rectangle oldRegion, System.Drawing.Size newSize)
        {
            var oldReg = new Rect(oldRegion.X, oldRegion.Y, oldRegion.Width, oldRegion.Height);
            var newsize = new System.Windows.Size(newSize.Width, newSize.Height);
            var retVal = new Point();
            retVal.X = (oldPoint.X - oldReg.Left) * oldReg.Width / newsize.Width;
            retVal.Y = (oldPoint.Y - oldReg.Top) * oldReg.Height / newsize.Height;
            return retVal;
        }

        /// <summary>
        /// Tints four strips with a translucent brush: full-height strips left and right of the
        /// acceptable rectangle, and strips above and below it spanning only its width, so the
        /// acceptable area itself stays untinted.
        /// </summary>
        private static void DrawBoundary(Bitmap bitmap, Rect acceptable)
        {
            using (var gr = Graphics.FromImage(bitmap))
            {
                using (Brush blackish = new SolidBrush(Color.FromArgb(40, 136, 136, 0)))
                {
                    gr.FillRectangle(blackish, 0f, 0f, (float)acceptable.Left, (float)bitmap.Height);
                    gr.FillRectangle(blackish, (float)acceptable.Right, 0f, bitmap.Width - (float)acceptable.Right, (float)bitmap.Height);
                    gr.FillRectangle(blackish, (float)acceptable.Left, 0f, (float)acceptable.Width, (float)acceptable.Top);
                    gr.FillRectangle(blackish, (float)acceptable.Left, (float)acceptable.Bottom, (float)acceptable.Width, bitmap.Height - (float)acceptable.Bottom);
                } // MUST still call dispose on brush
            } // MUST still call dispose on gr
        }

        private static void DrawTargetPoint(Bitmap bitmap, Point point)
        {
            DrawCircle(Color.FromArgb(160, 0, 167, 0), TargetRadius, bitmap, point);
        }

        private static void DrawCurrentPoint(Bitmap bitmap, Point point)
        {
            DrawCircle(Color.FromArgb(160, 234, 0, 0), CurrentRadius, bitmap, point);
        }

        /// <summary>
        /// The center is rounded to whole pixels and the ellipse is drawn in a 2*radius square
        /// around it with a 7-pixel pen, so the stroke reaches about 3.5 pixels either side of the
        /// radius.
        /// </summary>
        private static void DrawCircle(Color color, int radius, Bitmap bitmap, Point center)
        {
            using (var gr = Graphics.FromImage(bitmap))
            {
                using (var pen = new Pen(color, (float)(3.5 * 2)))
                {
                    gr.DrawEllipse(pen, new Rectangle(Convert.ToInt32(center.X) - radius, Convert.ToInt32(center.Y) - radius, 2 * radius, 2 * radius));
                } // MUST still call dispose on pen
            } // MUST still call dispose on gr
        }

        #endregion Static Methods
    }
}
