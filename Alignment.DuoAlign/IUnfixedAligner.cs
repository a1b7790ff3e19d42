/*
 * Declares an Align operation that reports progress through a numerator and event.
 */
using System;

namespace Alignment.DuoAlign
{
    interface IUnfixedAligner
    {
        event EventHandler ProgressChangedEvent;

        int ProgressNumerator
        {
            get;
        }

        void Align();
    }
}
