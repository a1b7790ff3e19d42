/*
 * Drives one axis in steps while tracking a current direction, and after each move captures a dot
 * position through the supplied capture function. direction is 0 until Initialize sets it to -1 or
 * 1, and Initialize is allowed once. Every move checks that the step sign matches the direction,
 * so reversing requires ChangeDirection.
 */
using System;
using System.Windows;
using System.Diagnostics.Contracts;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    internal class Mover : IMover
    {
        private Action<int> step;

        /// <summary>
        /// Called with an odd frame count; returns the dot position captured after the step.
        /// </summary>
        private Func<int, Point> captureNextDot;

        private int direction;

        //
        // Public constructors
        //

        public Mover(Func<int, Point> captureNextDot, Action<int> step)
        {
            if (captureNextDot == null)
            {
                throw new ArgumentNullException("captureNextDot");
            }

            if (step == null)
            {
                throw new ArgumentNullException("step");
            }

            this.captureNextDot = captureNextDot;
            this.step = step;

            // 0 marks the object as uninitialized; IsDirection accepts only -1 and 1.
            this.direction = 0;
        }

        //
        // Public methods
        //

        public Point Initialize(int initialDirection)
        {
            if (IsDirection(this.direction))
            {
                throw new InvalidOperationException("Cannot initialize twice");
            }

            if (!IsDirection(initialDirection))
            {
                throw new ArgumentException("initialDirection must be a valid direction");
            }

            this.direction = initialDirection;

            // Moves 5 steps in the new direction and captures over 3 frames; with initialDirection
            // -1 that is step(-5).
            return this.MoveNewDirection(3);
        }

        public int Direction
        {
            get
            {
                if (!IsDirection(this.direction))
                {
                    throw new InvalidOperationException("Cannot get direction because the object is uninitialized");
                }

                return this.direction;
            }
        }

        public Point ChangeDirection()
        {
            if (!IsDirection(this.direction))
            {
                throw new InvalidOperationException("Cannot change direction because the object is uninitialized");
            }

            // Steps 25 further in the current direction before reversing: with direction 1 this
            // calls step(25), flips to -1, then calls step(-5) and captures over 1 frame.
            this.step(this.direction * 25);

            this.direction = -this.direction;

            return this.MoveNewDirection(1);
        }

        /// <summary>
        /// steps must be non-zero with the same sign as Direction, and numFrames must be odd and
        /// positive; Move throws otherwise.
        /// </summary>
        public Point MoveSameDirection(int numFrames, int steps)
        {
            return this.Move(numFrames, steps);
        }

        //
        // Private methods
        //

        private Point MoveNewDirection(int numFrames)
        {
            return this.Move(numFrames, this.direction * 5);
        }

        private Point Move(int numFrames, int steps)
        {
            if (!IsDirection(this.direction))
            {
                throw new InvalidOperationException("Cannot move because the object is uninitialized");
            }

            if (numFrames < 1)
            {
                throw new ArgumentOutOfRangeException("numFrames", "The numFrames parameter must be non-zero");
            }

            if (numFrames % 2 == 0)
            {
                throw new ArgumentException("The numFrames parameter must be odd", "numFrames");
            }

            if (steps == 0)
            {
                throw new ArgumentException("The steps parameter must be non-zero", "steps");
            }

            // Math.Sign gives -1 or 1 here because steps is non-zero, so this rejects any move
            // against the stored direction.
            if (Math.Sign(steps) != this.direction)
            {
                throw new InvalidOperationException("Cannot move in the opposite direction without first changing the direction");
            }

            this.step(steps);

            return this.captureNextDot(numFrames);
        }

        private static bool IsDirection(int input)
        {
            return -1 == input || 1 == input;
        }
    }
}
