/*
 * Parses a projector's reply to a ComponentQuery into a position and a direction.
 */
namespace Alignment.DuoAlign.IntelligentLensSystem
{
    internal class ComponentResponse
    {
        public static ComponentResponse Parse(string received)
        {
            // For "(LHO!120 -1)" the tokens are "120" and "-1", giving Position 120 and Direction
            // -1; tokens after the second are ignored.
            var responses = Response.Parse(received);
            var cr = new ComponentResponse();

            int position;
            if (!int.TryParse(responses[0], out position))
            {
                throw new SerialResponseParseException(received);
            }

            cr.Position = position;

            int direction;
            if (!int.TryParse(responses[1], out direction))
            {
                throw new SerialResponseParseException(received);
            }

            cr.Direction = direction;
            // Direction must be exactly -1 or 1; any other integer, including 0, is rejected as a
            // parse error.
            if (cr.Direction != -1 && cr.Direction != 1)
            {
                throw new SerialResponseParseException(received);
            }

            return cr;
        }

        public int Position { get; private set; }

        public int Direction { get; private set; }

        //
        // Private constructors
        //

        private ComponentResponse()
        {
        }
    }
}
