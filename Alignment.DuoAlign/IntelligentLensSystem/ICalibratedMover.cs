using System.Windows;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    /// <summary>
    /// Moves a single axis (i.e. horizontal or vertical).
    /// </summary>
    interface ICalibratedMover
    {
        /// <summary>
        /// Performs the initial calibration of the axis.
        /// </summary>
        /// <returns>The location of a new starting point.</returns>
        Point InitiallyCalibrate();

        /// <summary>
        /// Gets an integer that describes the direction (i.e. -1 or 1).
        /// </summary>
        int Direction { get; }

        /// <summary>
        /// Gets a vector that describes a single step in arbitrary units.
        /// </summary>
        Vector PixelsPerStep { get; }

        /// <summary>
        /// Moves the axis in the current direction.
        /// </summary>
        /// <param name="current">The current projector position.</param>
        /// <param name="numFrames">The number of frames to move in the current direction.</param>
        /// <param name="steps">The number of steps to issue to the projector.</param>
        /// <returns>The new projector position.</returns>
        Point MoveSameDirection(Point current, int numFrames, int steps);

        /// <summary>
        /// Moves the axis in the opposite direction.
        /// </summary>
        /// <param name="current">The current projector position.</param>
        /// <returns>The new projector position.</returns>
        Point ChangeDirection(Point current);
    }
}
