using System;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// This class displays test patterns.
    /// </summary>
    public class TestPatternDisplayer : ITestPatternDisplayer
    {
        private Func<TestPatternIdentifier, string> getName;
        private ISocket socket;

        public event EventHandler OffEvent
        {
            add { this.offEventImplementation += value; }
            remove { this.offEventImplementation -= value; }
        }
        private event EventHandler offEventImplementation = delegate { };

        public event EventHandler<EventArgs<TestPatternIdentifier>> DisplayEvent
        {
            add { this.displayEventImplementation += value; }
            remove { this.displayEventImplementation -= value; }
        }
        private event EventHandler<EventArgs<TestPatternIdentifier>> displayEventImplementation = delegate { };

        /// <summary>
        /// Initializes a new instance of the <see cref="TestPatternDisplayer"/> class.
        /// </summary>
        /// <param name="getName">The function that when given a TestPatternIdentifier returns the name of the test pattern.</param>
        /// <param name="socket">The socket used to communicate with the projector.</param>
        public TestPatternDisplayer(Func<TestPatternIdentifier, string> getName, ISocket socket)
        {
            if (getName == null)
            {
                throw new ArgumentNullException("getName");
            }
            else if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }
            else
            {
                this.getName = getName;
                this.socket = socket;
            }
        }

        /// <summary>
        /// Turns off the test pattern.
        /// </summary>
        public void Turnoff()
        {
            // GlobalValues.FusionProjector selects the command variant.
            if (GlobalValues.FusionProjector)
            {
                // Do not turn off the lamp because it will immediately turn back on.
                this.socket.Send("(ITP \"\")");
            }
            else
            {
                // The space is important.
                this.socket.Send("(ITP 0)");
            }

            // This is sent in both branches, after the pattern command.
            this.socket.Send("(ITP+FULL 0)");
            this.offEventImplementation(this, new EventArgs());
        }

        /// <summary>
        /// Displays the test pattern.
        /// </summary>
        /// <param name="testPatternIdentifier">The TestPatternIdentifier representing this test pattern to be displayed.</param>
        public void Display(TestPatternIdentifier testPatternIdentifier)
        {
            // Full-screen mode is turned on before the pattern is chosen.
            this.socket.Send("(ITP+FULL 1)");
            var testPatternName = this.getName(testPatternIdentifier);

            // The reply must be exactly "$". Any extra characters, such as a trailing newline,
            // count as failure.
            if (socket.SendReceive("($ITP \"" + testPatternName + "\")") != "$")
            {
                throw new TestPatternDisplayException(testPatternName);
            }

            this.displayEventImplementation(this, new EventArgs<TestPatternIdentifier>(testPatternIdentifier));
        }

        /// <summary>
        /// Opens the douser shutter.
        /// </summary>
        public void OpenDouser()
        {
            this.socket.Send("(SHU 0)");
        }

        /// <summary>
        /// Determines if the lamp on the projector is on.
        /// </summary>
        /// <returns>True iff the lamp on the projector is on.</returns>
        /// <exception cref="TestPatternSendMessageException">The projector did not respond.</exception>
        public bool IsLampOn()
        {
            const string OFF = "PWR+STAT!001";
            const string OFF_FUSION = "PWR+STAT!0000001";

            // Old serial documentation states the query is PWR+STAT?
            // New TP400 protocol states the query is PWR+STAT
            var getResult = this.socket.SendReceive("(PWR+STAT?)");

            // Upper-casing makes the match case-insensitive.
            getResult = getResult.ToUpperInvariant();

            var isLampOn = false;

            // Also old docuementation implies the comeback is PWR+STAT$001
            // But the new protocol states that it is PWR+STAT%001
            if (getResult.Contains(OFF) || getResult.Contains(OFF_FUSION))
            {
                isLampOn = true;
            }

            return isLampOn;
        }
    }
}
