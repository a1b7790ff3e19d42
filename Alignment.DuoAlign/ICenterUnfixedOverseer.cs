/*
 * Declares a way to convert a pixel vector into steps, plus both axis movers.
 */
using System.Windows;
using Alignment.DuoAlign.IntelligentLensSystem;

namespace Alignment.DuoAlign
{
    interface ICenterUnfixedOverseer
    {
        Vector SolveForSteps(Vector pixels);
        bool IsGoingDown { get; }
        ICalibratedMover X { get; }
        ICalibratedMover Y { get; }
    }
}
