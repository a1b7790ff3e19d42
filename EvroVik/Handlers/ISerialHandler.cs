using LorbeLio;

namespace EvroVik.Handlers
{
    /// <summary>
    /// Represents an interface for handling serial messages and performing their actions.
    /// </summary>
    public interface ISerialHandler
    {
        /// <summary>
        /// Processes a message and perform an action on it.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="serialPort"></param>
        /// <param name="klvPort"></param>
        void Process( SerialMsg msg, ISendZenrolioSerial serialPort, ISendReceiveKlv klvPort );

        /// <summary>Determines if a subcode is valid.</summary>
        /// <param name="msg">A serial message whose sub code is checked.</param>
        /// <returns>True if the subcode is valid</returns>
        bool IsValidSubCode(SerialMsg msg);

        /// <summary>Gets the control class for a message.</summary>
        /// <param name="msg">A serial message</param>
        /// <returns>A enumeration that specifies the type of control class.</returns>
        ControlClass GetControlClass(SerialMsg msg);


        /// <summary>Gets the default value for a specific serial message.</summary>
        /// <param name="msg">A serial message</param>
        /// <returns>An object representing the default value for the message.</returns>
        object GetDefaultValue( SerialMsg msg );

        /// <summary>Gets the sub code name for a specific serial message.</summary>
        /// <param name="msg">A serial message</param>
        /// <returns>A string representing the sub code name for a message.</returns>
        string GetSubCodeName( SerialMsg msg );

        /// <summary>Gets the control type for a specific serial message.</summary>
        /// <param name="msg">A serial message.</param>
        /// <returns>An enumeration that represents the control type for the message.</returns>
        ControlType GetControlType( SerialMsg msg );
    }

    /// <summary>
    /// Represents an interface that exposes the message range 
    /// </summary>
    public interface ISupportRangeModifier
    {
        /// <summary>
        /// Retrieves the minimum and maximum values for a message.
        /// </summary>
        /// <param name="serialMessage">A serial message</param>
        /// <param name="serialPort">The serial port for the message.</param>
        /// <param name="min">The minimum value that the serial message supports</param>
        /// <param name="max">The maximum value the serial message supports</param>
        /// <returns>True if the min/max values can be fetched</returns>
        bool GetMinMaxValues(SerialMsg serialMessage, ISendZenrolioSerial serialPort, ISendReceiveKlv klvPort, out int min, out int max);
    }
}
