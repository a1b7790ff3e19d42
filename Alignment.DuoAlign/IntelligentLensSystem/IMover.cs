/*
 * Declares a single-axis mover that is initialized with a direction and then reverses or advances,
 * each call returning a Point.
 */
using System.Windows;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    interface IMover
    {
        Point Initialize(int initialDirection);
        int Direction { get; }
        Point ChangeDirection();
        Point MoveSameDirection(int numFrames, int steps);
    }
}
