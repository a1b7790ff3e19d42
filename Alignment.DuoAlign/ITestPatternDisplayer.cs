namespace Alignment.DuoAlign
{
    /// <summary>
    /// This enum contains the different test patterns to be used.
    /// </summary>
    public enum TestPatternIdentifier
    {
        /// <summary>
        /// This test pattern is used before faking colors to the camera.
        /// </summary>
        Black,

        /// <summary>
        /// This test pattern is used to show the dot pattern.
        /// </summary>
        Alignment,

        /// <summary>
        /// This test pattern is used to stop displaying the dot pattern but leave the rest of the screen's color.
        /// </summary>
        Verification
    }

    /// <summary>
    /// An ITestPatternDisplayer represents an object that shows test patterns on a projector.
    /// </summary>
    public interface ITestPatternDisplayer
    {
        /// <summary>
        /// Turns off the test pattern.
        /// </summary>
        void Turnoff();

        /// <summary>
        /// Displays the test pattern.
        /// </summary>
        /// <param name="testPatternIdentifier">The TestPatternIdentifier representing this test pattern to be displayed.</param>
        void Display(TestPatternIdentifier testPatternIdentifier);

        /// <summary>
        /// Opens the douser shutter.
        /// </summary>
        void OpenDouser();

        /// <summary>
        /// Determines if the lamp on the projector is on.
        /// </summary>
        /// <returns>True iff the lamp on the projector is on.</returns>
        bool IsLampOn();
    }
}
