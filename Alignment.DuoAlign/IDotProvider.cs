using System;
using System.Windows;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// An IDotProvider represents an object that can be asked to recognize dots when on screen.
    /// </summary>
    public interface IDotProvider
    {
        /// <summary>
        /// Called with the x and y location of the dot when exactly one dot has been found.
        /// </summary>
        event EventHandler<EventArgs<Point>> NewDotEvent;

        /// <summary>
        /// Called when something other than exactly one dot has been found.
        /// </summary>
        event EventHandler<EventArgs> NoDotEvent;
    }
}
