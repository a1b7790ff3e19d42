using LorbeLio;
using System.Collections.Generic;

namespace EvroVik.Handlers
{
    /// <summary>
    /// Represents an interface that shows a handler can provide a message lists.
    /// </summary>
    public interface ISupportListModifier
    {
        /// <summary>
        /// Returns a list of formatted messages for a handler.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="serialPort"></param>
        /// <param name="klvPort"></param>
        /// <returns>A list of items</returns>
        List<SerialMsg> GetList(SerialMsg msg, ISendZenrolioSerial serialPort, ISendReceiveKlv klvPort);
    }
}
