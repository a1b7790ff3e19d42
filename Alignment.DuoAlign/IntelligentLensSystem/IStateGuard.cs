/*
 * Declares a paired Save and Restore of some state, taking no arguments.
 */
namespace Alignment.DuoAlign.IntelligentLensSystem
{
    interface IStateGuard
    {
        void Save();
        void Restore();
    }
}
