using System;
using System.Collections.Generic;
using System.Linq;
using LorbeLio;

namespace EvroVik
{
    /// <summary>
    /// Shared helpers that command handlers use to build and send replies.
    /// </summary>
    public static class SerialHandlerLib
    {
        /// <summary>
        /// Sends a value that represents a List, or Constructed List.
        /// </summary>
        /// <remarks>
        /// This method will loop through the list parameter of strings and send out a serial message 
        /// that contains the string as well as the index.  ListEnd string will also get sent as well.  
        /// The serial port parameter is what the message is sent out on.
        /// </remarks>
        /// <param name="list">A collection of strings.</param>
        /// <param name="msg">A serial message to respond to.</param>
        /// <param name="serialPort">An object that implements the ISendZenrolioSerial interface.</param>
        public static void ListItems(IList<string> list, SerialMsg msg, ISendZenrolioSerial serialPort)
        {
            // One reply object is reused for every item, so each send must happen before its
            // parameters are overwritten.
            SerialMsg listMsg = msg.NewReply();
            int requestedIndex;

            // check first - if the msg has any parameters and the first one is a numeric parameter
            // if it has no numeric parameters, then it's just a request for all of the constructed
            // list items
            if( msg.NumberParms > 0 && msg.IsNumberParm(0) )
            {
                // ok - it's requesting a specific value
                requestedIndex = msg.GetValue(0);
                // An index outside 0..Count-1, including a negative one, gets a text reply instead
                // of an item, and the end-of-list message is still sent afterwards.
                if( requestedIndex > -1 && requestedIndex < list.Count )
                {
                    // make sure we have the modifier set
                    listMsg.SetParm( 0, (byte)1, (sbyte)msg.GetModifier(0) );
                    // add the cnt = 1
                    listMsg.SetParm( 1, (byte) 1 );
                    // add the index
                    listMsg.SetParm( 2, (byte) requestedIndex );
                    // The index is sent as a byte, so indexes above 255 wrap around on the wire.
                    listMsg.SetParm( 3, list[requestedIndex] );

                    // send the message
                    serialPort.Send(listMsg);
                }
                else
                {
                    // Parameter 0 becomes text here in place of the count, so clients can
                    // recognise the out-of-range case.
                    listMsg.SetParm(0, "Index Item exceeded the list range");

                    // send the message
                    serialPort.Send(listMsg);
                }
            }

            // if it's not a simple modifier message, then catalog the entire list.
            else
            {
                // send out each value as a constructed list item
                for (int index = 0; index < list.Count; index++)
                {
                    // make sure we have the modifier set
                    listMsg.SetParm(0, (byte)1, (sbyte)msg.GetModifier(0));

                    // add the cnt = 1
                    listMsg.SetParm(1, (byte)1);

                    // add the index
                    listMsg.SetParm(2, (byte)index);
                    // A request with no numeric first parameter sends every item, each as a
                    // separate message with a count of 1 and its own index.
                    listMsg.SetParm(3, list[index]);
                    serialPort.Send(listMsg);
                }
            }

            // send the end of list
            SerialMsg eolMsg = msg.NewReply();
            // This marker goes out in every path, including an empty list or a bad index, so the
            // client can always find where the list ends.
            eolMsg.SetParm(0, (byte)111, (sbyte)msg.GetModifier(0));
            eolMsg.SetParm(1, Properties.Resources.StrListEnd );
            serialPort.Send(eolMsg);
        }


        /// <summary>
        /// Scales a float to a fixed-point long, for example 1.235f with multiplier 1000 gives
        /// 1235.
        /// </summary>
        public static long ConvertFloatToLongParam(float valueToConvert, long floatToLongMultiplier)
        {
            // The product is computed in float before widening to double, so rounding can still be
            // off by one for large values.
            double dValueToConvert = valueToConvert * floatToLongMultiplier;

            // need to reround it.  The cast operator is much stronger than a simple round and has better
            // results while working with floats.
            return (long)Math.Round(dValueToConvert);
        }
    }
}
