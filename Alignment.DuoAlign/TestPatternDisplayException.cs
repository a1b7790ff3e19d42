using System;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// The exception that is thrown when freeze is attempted but the test pattern is not present.
    /// </summary>
    [Serializable()]
    public sealed class TestPatternDisplayException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TestPatternDisplayException"/> class given a test pattern name.
        /// </summary>
        /// <param name="testPatternName">The test pattern name that was unable to be displayed.</param>
        public TestPatternDisplayException(string testPatternName) :
            base(@"Could not display the test pattern """ + testPatternName + @""".  Ensure the lamp is on, the test pattern is present on the projector, and the test pattern names are configured correctly.")
        {
        }
    }
}
