using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;

namespace LorbeLio
{
	/// <summary>Performes Zenrolio Serial formatting of serial message contained in SerialMsg objects.</summary>
	///
	/// <remarks>
	/// This class is used in conjunction with the System.Runtime.Remoting.Channels.Ipc.IpcChannel class.
	/// The IPC channel initializes the serialization with the constructor found in this class and then
	/// calls Serialize() with a Stream and SerialMsg object when a serial message needs to be sent.
	/// When a reply is required the caller is assumed to have initialize the reply SerialMsg object
	/// in such away that it can contain the response after being routed through the endpoint sink
	/// (generally done in the connection object Send() method). Therefore no new reply object 
	/// is passed to the Deserialize() method.
	/// </remarks>

	public sealed class SerialMsgFormatter : IFormatter, IDisposable
	{
		byte[] buffer;
		int byteCount;
		const byte controlH = 8;
		const byte backspace = 127;
		SerializationBinder binder;
		StreamingContext context;
		ISurrogateSelector surrogateSelector;

		public SerialMsgFormatter()
		{
			byteCount = 0;
			// Fixed 1024-byte receive buffer; Read never asks for more than the free space after
			// byteCount.
			buffer = new byte[1024];
		}

		/// <summary>Dispose Implementation Method</summary>
		private void ReleaseBuffer()
		{
			buffer = null;
		}

		#region IFormatter Interface

		public void Serialize(Stream serializationStream, object graph)
		{
			// serialize based on type of object

			if(graph is SerialMsg)
			{
				// used for both request or response
				SerialMsg msg = graph as SerialMsg;
				// A SerialMsg is written as its formatted bytes. A graph that is neither a
				// SerialMsg nor an ICollection writes nothing and raises no error.
				byte[] data = msg.FormatMessage();
				serializationStream.Write(data, 0, data.Length);
			}
			else if(graph is ICollection)
			{
				ICollection objs = graph as ICollection;
				IEnumerator e = objs.GetEnumerator();
				// Elements are serialized in turn, so nested collections are flattened
				// recursively; an empty collection writes nothing.
				if(e.MoveNext())
				{
					do
					{
						Serialize(serializationStream, e.Current);
					}
					while(e.MoveNext());
				}
			}
		}

		/// <summary>used to serialize an acknowledge or a nak (no message) to the serial port</summary>
		public void SerializeAck(Stream serializationStream, SerialMsg msg)
		{
			byte[] serialMessage;
			// Nak takes precedence over Acknowledge; with neither set, nothing is written.
			if(msg.Nak)
			{
				serialMessage = SerialResponse.Nak.FormatMessage();
				serializationStream.Write(serialMessage, 0, serialMessage.Length);
			}
			else if(msg.Acknowledge)
			{
				serialMessage = SerialResponse.Ack.FormatMessage();
				serializationStream.Write(serialMessage, 0, serialMessage.Length);
			}
		}

		private class Delimiters
		{
			public Delimiters()
			{
				sIndex = -1;
				eIndex = -1;
			}
			public int sIndex;
			public int eIndex;
		}

		/// <summary>Return parsed messege from buffer.</summary>
		public SerialMsg ParseMessage()
		{
			SerialMsg returnedMsg = null;

			Delimiters validMsgLocation = FindMsg(buffer,0,byteCount);	

			if(validMsgLocation.sIndex>=0 && validMsgLocation.eIndex>=0)
			{
				int msgStart = validMsgLocation.sIndex;
				// msgEnd is one past the closing byte. With 12 bytes and a message at 2..10,
				// msgEnd is 11. Bytes 0..10, including the 2 leading bytes, are dropped, and the 1
				// remaining byte moves to index 0.
				int msgEnd = validMsgLocation.eIndex + 1;

				returnedMsg = new SerialMsg();
				// Parsed and copied from the shared buffer before the shift below overwrites it.
				returnedMsg.ParseMessage(buffer,msgStart);
				returnedMsg.SetEncodedMessageBytes(buffer, msgStart, msgEnd-msgStart);

				// move data down in buffer
				byteCount -= msgEnd;
				Array.Copy(buffer, msgEnd, buffer, 0, byteCount);
			}
			return returnedMsg;
		}

		public object Deserialize(Stream serializationStream)
		{
			object retVal = null;

			// if another message already in buffer then use it
			if(byteCount > 0)
			{
				retVal = ParseMessage();
			}

			if(retVal == null)
			{
				// Read() forces to wait until something is read

				// Because the buffer already has content we need to read from after the contents
				// yet exactly how much we can read before blocking is indeterminate because there
				// is no way to get a count from the serialization stream of the characters available.
				int bytesRead = serializationStream.Read(buffer, byteCount, buffer.Length-byteCount);

				// byteCount is passed as the start, so the result is the new total length and not
				// the count of bytes just read.
				byteCount = RemoveBackspaces(buffer, byteCount, bytesRead);

				if(byteCount>0)
				{
					// try to use reply message
					retVal = ParseMessage();

					// Return kinds: a SerialMsg for a complete message, a byte[] of leftover bytes
					// when none is complete, an empty byte[] when backspaces left nothing, and
					// null when Read returned 0.
					if(retVal == null)
					{
						// none valid so remove header and resend original message
						Delimiters validMsgLocation = FindMsg(buffer, 0, byteCount);
						int msgStart = validMsgLocation.sIndex;
						int count = byteCount;
						if(msgStart>=0)
						{
							int msgEnd;
							// Reached only when no complete message was found. A '(' found here
							// therefore has eIndex -1, so only the bytes before it are returned
							// and the partial message stays for the next read. With no '(' every
							// byte is returned, and so is a full buffer that starts with its '(',
							// since that message can never close.
							if(validMsgLocation.eIndex>0 || (msgStart == 0 && count == buffer.Length))
							{
								msgEnd = count;
							}
							else
							{
								msgEnd = msgStart;
							}
							count = msgEnd;
						}
						byte[] formatOnlyData = new byte[count];
						Array.Copy(buffer,0,formatOnlyData,0,count);

						// move buffer down
						byteCount -= count;
						Array.Copy(buffer, count, buffer, 0, byteCount);
						retVal = formatOnlyData;
					}
				}
				else if(bytesRead > 0)
				{
					// this is an ack/nak for a real message, which causes us to wake up to process it
					retVal = new byte[0];
				}
			}

			return retVal;
		}

		public void ResetBuffer()
		{
			// Buffered bytes are not cleared; the next Read overwrites them from index 0.
			byteCount = 0;
		}

		// local declarations

		enum EMsgState
		{
			STATE_MSG_DATA,
			STATE_MSG_TEXT,
			STATE_MSG_ESC,
			STATE_MSG_START,
			STATE_MSG_END,
		};

		const byte PARM_SEP = (byte) '\"';
		const byte ESC_CHAR = (byte) '\\';
		const byte MSG_START = (byte) '(';
		const byte MSG_END = (byte) ')';

		static SerialMsgFormatter.Delimiters FindMsg(byte[] msgData, int startIndex, int cnt)
		{
			// Scans for '(' and then tracks quoted text. A '"' switches between parameter data and
			// text, and '\' inside text skips the next byte. A new '(' restarts the message there.
			// Example: in ab(1,"x\)") sIndex is 2 and eIndex is 10.
			EMsgState msgState = EMsgState.STATE_MSG_START;
			Delimiters msgDelimiters = new Delimiters();

			for(int i = startIndex; i < cnt; i++)
			{
				switch(msgState)
				{
					case EMsgState.STATE_MSG_ESC:
						msgState = EMsgState.STATE_MSG_TEXT;
						break;
					case EMsgState.STATE_MSG_START:
						if(msgData[i] == MSG_START)
						{
							msgState = EMsgState.STATE_MSG_DATA;
							msgDelimiters.sIndex = i;
							msgDelimiters.eIndex = -1;
						}
						break;
					case EMsgState.STATE_MSG_END:
						// Break out since we already have the string.
						return msgDelimiters;
					case EMsgState.STATE_MSG_TEXT:
					{
						switch(msgData[i])
						{
							// CR and LF end a message only inside quoted text; in parameter data
							// they are ignored.
							case 0xa:	// 10
							case 0xd:	// 13
							case MSG_END:
								// The scan returns on the next byte, so only the first complete
								// message is reported.
								msgState = EMsgState.STATE_MSG_END;
								msgDelimiters.eIndex = i;
								break;
							case PARM_SEP:
								msgState = EMsgState.STATE_MSG_DATA;
								break;
							case MSG_START:
								msgDelimiters.sIndex = i;
								msgDelimiters.eIndex = -1;
								break;
							case ESC_CHAR:
								msgState = EMsgState.STATE_MSG_ESC;
								break;
							default:
								// nothing, its a normal character
								break;
						}
					}
					break;
					case EMsgState.STATE_MSG_DATA: //MSG_START_PARMS
					{
						switch(msgData[i])
						{
							case PARM_SEP:
								msgState = EMsgState.STATE_MSG_TEXT;
								break;
							case MSG_START:
								msgDelimiters.sIndex = i;
								msgDelimiters.eIndex = -1;
								break;
							case MSG_END:
								msgState = EMsgState.STATE_MSG_END;
								msgDelimiters.eIndex = i;
								break;
						}
						break;
					}
					default:
						msgState = EMsgState.STATE_MSG_START;
						msgDelimiters.sIndex = -1;
						msgDelimiters.eIndex = -1;
						break;
				}
			}
			// Without a closing byte, eIndex stays -1, which callers treat as incomplete.
			return msgDelimiters;
		}

		private static int RemoveBackspaces(byte[] data, int startIndex, int count)
		{
			// Bytes 127 and 8 each delete the previous kept byte and are never kept themselves.
			// The floor is index 0, not startIndex, so a byte kept from an earlier read can be
			// deleted. Example: "ab", 8, "c" from startIndex 0 leaves "ac" and returns 2.
			int indexUsed = startIndex;
			int maxIndex = startIndex+count;
			for(int indexData = startIndex; indexData < maxIndex; indexData++)
			{
				byte c = data[indexData];
				switch(c)
				{
					case backspace:
					case controlH:
						// remove one previous character if there is one
						if(indexUsed>0)
						{
							indexUsed--;
						}
						break;

					default:
						if(indexUsed != indexData)
						{
							data[indexUsed]=c;
							indexUsed++;
						}
						else
						{
							indexUsed++;
						}
						break;
				}
			}
			return indexUsed;
		}

		public SerializationBinder Binder
		{
			get
			{
				return binder;
			}
			set
			{
				binder = value;}
		}

		public StreamingContext Context
		{
			get
			{
				return context;
			}
			set
			{
				context = value;}
		}

		public ISurrogateSelector SurrogateSelector
		{
			get
			{
				return surrogateSelector;
			}
			set
			{
				surrogateSelector = value;}
		}

		#endregion

		protected void Dispose(bool disposing)
		{
			if(disposing)
			{
				ReleaseBuffer();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
