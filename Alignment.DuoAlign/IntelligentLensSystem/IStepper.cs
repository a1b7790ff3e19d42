/*
 * Declares stepping by an integer offset along the horizontal or vertical axis.
 */
namespace Alignment.DuoAlign.IntelligentLensSystem
{
    interface IStepper
    {
        void StepHorizontally(int offset);
        void StepVertically(int offset);
    }
}
