/*
 * Moves one projector axis by a relative offset over the serial socket, refusing moves that would
 * end within 100 units of that axis's limit. Each step reads the current position and the limit on
 * the side the offset points to. It then sends a relative move and polls the position, with the
 * supplied sleep between polls, until the position stops changing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    internal class Stepper : IStepper
    {
        private ISocket socket;

        private Sleep sleep;

        //
        // Public constructors
        //

        public Stepper(Sleep sleep, ISocket socket)
        {
            if (sleep == null)
            {
                throw new ArgumentNullException("sleep");
            }

            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            this.sleep = sleep;
            this.socket = socket;
        }

        //
        // Public methods
        //

        public void StepHorizontally(int offset)
        {
            this.Step("H", offset);
        }

        public void StepVertically(int offset)
        {
            this.Step("V", offset);
        }

        //
        // Private methods
        //

        private void Step(string directionString, int offset)
        {
            var componentValue =
                ComponentResponse.Parse(
                    this.socket.SendReceive(new ComponentQuery(directionString).ToString()));

            var componentPosition = componentValue.Position;

            // Only a negative offset checks the negative limit; zero and positive offsets check
            // the positive one.
            if (offset < 0)
            {
                var negativeBoundaryValue =
                    ParseBoundaryResponse(
                        this.socket.SendReceive("(" + "#L" + directionString + "O+RNGN?" + ")"));

                // 9999 is what ParseBoundaryResponse returns when the projector reports no such
                // limit; -1650 is used in its place.
                if (negativeBoundaryValue == 9999)
                {
                    // no boundary given
                    negativeBoundaryValue = -1650;
                }

                // With position -1500, offset -60 and limit -1650, -1560 is below -1550, so
                // BoundaryException is thrown.
                if (componentPosition + offset < negativeBoundaryValue + 100)
                {
                    throw new BoundaryException();
                }
            }
            else
            {
                var positiveBoundaryValue =
                    ParseBoundaryResponse(
                        this.socket.SendReceive("(" + "#L" + directionString + "O+RNGP?" + ")"));

                if (positiveBoundaryValue == 9999)
                {
                    // no boundary given
                    positiveBoundaryValue = 1650;
                }

                // With position 1500, offset 60 and limit 1650, 1550 is below 1560, so the move is
                // refused.
                if (positiveBoundaryValue - 100 < componentPosition + offset)
                {
                    throw new BoundaryException();
                }
            }

            // An offset of 60 on the horizontal axis sends "(LHO+MOVR 60)".
            this.socket.Send(
                String.Format(
                    CultureInfo.InvariantCulture,
                    "(L" + directionString + "O+MOVR {0})",
                    offset));

            this.EnsureMotorsStopped(directionString);
        }

        private void EnsureMotorsStopped(string directionString)
        {
            // Trace: the first pass polls r1. The next pass sleeps 500 ms and polls r2. The third
            // pass dequeues r1 and compares it with r2. If they differ, another sleep and poll add
            // r3 to compare with r2, and this repeats until two consecutive raw reply strings are
            // equal.
            var positionHistory = new Queue<string>();

            while (true)
            {
                if (positionHistory.Count == 2)
                {
                    var oldest = positionHistory.Dequeue();
                    var middle = positionHistory.Peek();

                    if (middle == oldest)
                    {
                        break;
                    }
                }

                if (positionHistory.Count == 1)
                {
                    sleep.Invoke(TimeSpan.FromMilliseconds(500));
                }

                positionHistory.Enqueue(
                    this.socket.SendReceive(new ComponentQuery(directionString).ToString()));
            }
        }

        private static int ParseBoundaryResponse(string received)
        {
            var responseTokens = Response.Parse(received);

            // The no-limit error "(ERR!\"Unknown sub-code\")" yields two tokens, so it reaches
            // this branch and maps to 9999.
            if (responseTokens.Count() != 1)
            {
                if (received.Contains("(ERR!\"Unknown sub-code\")"))
                {
                    // no boundary given
                    return 9999;
                }

                throw new SerialResponseParseException(received);
            }

            try
            {
                return int.Parse(responseTokens[0], CultureInfo.InvariantCulture);
            }
            catch (FormatException ex)
            {
                throw new SerialResponseParseException(received, ex);
            }
        }
    }
}
