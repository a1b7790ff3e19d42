/*
 * Records a projector's horizontal and vertical component position and direction from
 * ComponentQuery replies, and later sends them back as set commands; Save must run before Restore.
 */
using System;
using System.Diagnostics.Contracts;
using System.Globalization;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    internal class StateGuard : IStateGuard
    {
        private ISocket socket;

        private ComponentResponse horizontalResponse;

        private ComponentResponse verticalResponse;

        public StateGuard(ISocket socket)
        {
            this.socket = socket;
        }

        public void Save()
        {
            var horString = new ComponentQuery("H").ToString();
            var horResponse = this.socket.SendReceive(horString);
            var horResult = ComponentResponse.Parse(horResponse);

            var verString = new ComponentQuery("V").ToString();
            var verResponse = this.socket.SendReceive(verString);
            var verResult = ComponentResponse.Parse(verResponse);

            // Both replies are parsed before either field is set, so a failed query or parse keeps
            // the previously saved pair.
            this.horizontalResponse = horResult;
            this.verticalResponse = verResult;
        }

        public void Restore()
        {
            // Save assigns both fields together, so checking the horizontal one covers both.
            if (this.horizontalResponse == null)
            {
                throw new InvalidOperationException();
            }

            // With Position 120 and Direction -1 this sends "(LHO 120 -1)"; the invariant culture
            // keeps the number formatting independent of locale.
            this.socket.Send(
                String.Format(
                    CultureInfo.InvariantCulture,
                    "(LHO {0} {1})",
                    this.horizontalResponse.Position,
                    this.horizontalResponse.Direction));

            this.socket.Send(
                String.Format(
                    CultureInfo.InvariantCulture,
                    "(LVO {0} {1})",
                    this.verticalResponse.Position,
                    this.verticalResponse.Direction));
        }
    }
}
