/*
 * Thrown by Stepper when a requested move would end within 100 units of an axis limit.
 */
using System;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    [Serializable]
    internal sealed class BoundaryException : Exception
    {
        public BoundaryException()
            : base("One of the ILS boundaries has been reached.  Reposition the projectors to ensure that the alignment occurs within the ILS boundaries of the unfixed projector.")
        {
        }
    }
}
