using System;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// The exception to be thrown when a point is not alignable because it is too close to the edge.
    /// </summary> 
    [Serializable()]
    class TooCloseToEdgeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TooCloseToEdgeException"/> class.
        /// </summary>
        public TooCloseToEdgeException() :
            base("One of the dots is too close to the edge of the camera view.  Adjust the camera position so that the center of the camera view corresponds with the center of the screen.")
        {
        }
    }
}
