using System;
using LorbeLio;
using System.ComponentModel;

namespace EvroVik
{
	/// <summary>
	/// A specialized serial message that represents an error message.
	/// </summary>
	public class SerialErrorMsg : SerialMsg
	{
        /// <summary>
        /// Initializes a new instance of the SerialErrorMsg class.
        /// </summary>
        /// <param name="serialMsg">A message that caused the error.</param>
        /// <param name="errorCode">An enumeration that represents the type of error.</param>
		public SerialErrorMsg(SerialMsg serialMsg, EErrors errorCode)
            : this(serialMsg, errorCode, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SerialErrorMsg class with additional context information.
        /// </summary>
        /// <remarks>
        /// This constructor accepts an additional string error message.  The string parameter allows
        /// the object to send additional information regarding the error message, particularly
        /// useful for syntax errors.
        /// </remarks>
        /// <param name="serialMsg">A message that caused the error.</param>
        /// <param name="errorCode">An enumeration that represents the type of error.</param>
        /// <param name="errorString">A string representing additional information (ie: syntax error).</param>
        public SerialErrorMsg( SerialMsg serialMsg, EErrors errorCode, string errorString) : this(serialMsg, errorCode, errorString, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SerialErrorMsg class with detailed context information.
        /// </summary>
        /// <remarks>
        /// This constructor accepts an additional string error message and an integer that provides
        /// additional information regarding the error message.  This is particularly useful for bit errors
        /// where the index of the error needs to be known.
        /// </remarks>
        /// <param name="serialMsg">A message that caused the error.</param>
        /// <param name="errorCode">An enumeration that represents the type of error.</param>
        /// <param name="errorString">A string representing additional information</param>
        /// <param name="value">An integer that indexes the error with the string.</param>
		public SerialErrorMsg(SerialMsg serialMsg, EErrors errorCode, string errorString, int? value)
		{
			// if we got an invalid dest address, use the null address otherwise
			// copy the source address into the result as the dest
			if( serialMsg.DestAddress == SerialMsg.InvalidAddress )
			{
				// An invalid destination on the request makes the reply originate from address
				// zero instead of echoing the bad address.
				SourceAddress = 0;
			}
			else
			{
				// The reply comes from the address the request was sent to, so the sender can tell
				// which unit reported the error.
				SourceAddress = serialMsg.DestAddress;
			}

            // Error replies always go to the broadcast address, whatever the request's source was.
            DestAddress = SerialMsg.BroadcastAddress;
			
            // setting the code to ERR
			Code = new KCode("ERR");

			// copy the acknowledge request
			Nak = serialMsg.Acknowledge;

			// add the sub code - error type
			SetParm( 0, (ushort) errorCode );
            string errorMessage;
            // Bit errors use a fixed "Syntax Error" prefix and the installed UI culture, while
            // every other code uses the invariant culture and the request's codes as the prefix.
            if (errorCode == EErrors.kErrBitError)
            {
                // With an index the text reads "Syntax Error: text: 5"; without one the index part
                // is dropped entirely.
                if (value != null)
                {
                    // it's a bit error version
                    errorMessage = String.Format(System.Globalization.CultureInfo.InstalledUICulture, "{0}: {1}: {2}",
                        "Syntax Error",
                        errorString, value);
                }
                else
                {
                    // it's a bit error version but no index
                    errorMessage = String.Format(System.Globalization.CultureInfo.InstalledUICulture, "{0}: {1}",
                        "Syntax Error",
                        errorString);
                }
            }
            else
            {
                // For example, a request with code PWR and sub code 2 failing with kInvalidValue
                // gives "PWR+2: " followed by errorString, or the converted enum name when
                // errorString is null or empty.
                errorMessage = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1}",
                    GetCodesAsString(serialMsg),
                    GetErrorString(errorCode, errorString));
            }
			//sub message ERR-subCode+subSubCode: errorString[_value]
            SetParm( 1, errorMessage );
		}

        /// <summary>
        /// Converts a message type to a string for the error message.
        /// </summary>
        /// <param name="serialMsg">A message that contains the code & subCode.</param>
        /// <returns>A string representation of the message.</returns>
        private static string GetCodesAsString(SerialMsg serialMsg)
        {
            string returnString;
            // A zero sub code means the request had none, so only the main code is printed and no
            // "+" appears.
            if (serialMsg.SubCode.Code  == 0)
            {
                returnString = serialMsg.Code.ToString();
            }
            else
            {
                returnString = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}+{1}", serialMsg.Code.ToString(), serialMsg.SubCode.ToString());
            }

            // Codes may be null-padded, so embedded NUL characters are removed to keep them out of
            // the text sent to the client.
            return returnString.Replace("\0",null);
        }

        /// <summary>
        /// Converts an error code and a string into a string.
        /// </summary>
        /// <param name="errorCode">An error code</param>
        /// <param name="errorString">An optional string.</param>
        /// <returns>A string that contains the message or converted enumeration.</returns>
        private static string GetErrorString(EErrors errorCode, string errorString)
        {
            string returnString = string.Empty;
            // Both null and empty count as absent, and the enum's own converter then supplies the
            // text.
            if( string.IsNullOrEmpty(errorString))
            {
                // The converter comes from the TypeConverter attribute on EErrors, so the wording
                // follows that converter instead of plain ToString.
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(EErrors));
                returnString = converter.ConvertToString( errorCode );
            }
            else
            {
                returnString = errorString;
            }

            return returnString;
        }
	}
}
