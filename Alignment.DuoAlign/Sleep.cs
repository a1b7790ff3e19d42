/*
 * Declares a delegate type for any method that waits for a given TimeSpan.
 */
using System;

namespace Alignment.DuoAlign
{
    public delegate void Sleep(TimeSpan timeSpan);
}
