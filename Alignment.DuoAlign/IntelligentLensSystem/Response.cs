/*
 * Extracts the argument tokens of a serial reply: the text after the first '!' up to the first
 * ')', or to the end if there is none, split on single spaces.
 */
using System;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    internal static class Response
    {
        public static string[] Parse(string received)
        {
            if (received == null)
            {
                throw new ArgumentNullException("received");
            }

            var startOfResponse = received.IndexOf('!');

            if (-1 == startOfResponse)
            {
                throw new SerialResponseParseException(received);
            }

            var endOfResponse = received.IndexOf(')');

            string justArgs;

            if (-1 == endOfResponse)
            {
                justArgs = received.Substring(startOfResponse + 1);
            }
            else
            {
                if (endOfResponse < startOfResponse)
                {
                    throw new SerialResponseParseException(received);
                }

                // For "(LHO!120 -1)", start is 4 and end is 11, so 6 characters from index 5 give
                // "120 -1".
                justArgs = received.Substring(startOfResponse + 1, endOfResponse - 1 - startOfResponse);
            }

            return justArgs.Split(new char[] { ' ' });
        }
    }
}
