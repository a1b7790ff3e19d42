/*
 * Wraps one natively allocated message record in a managed object that builds, reads, parses and
 * formats serial messages. Each instance owns a block of unmanaged memory held in m_Message, and
 * almost every member works on it through static helpers on ZenrolioSerialMsg. Parsing stores its
 * outcome in ParseError, and the raw received text can be attached separately for EncodedMessage.
 * Release frees the block and is reached from Dispose and from the finalizer, so members that
 * dereference m_Message need to run before it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LorbeLio
{
	[Serializable]
	public partial class SerialMsg : ICloneable, IDisposable
	{
		/// <summary>Constructor</summary>
		public SerialMsg()
		{
			m_ParseError = ErrSerialCodes.kErrNone;
			m_EncodedMessage = null;
			unsafe
			{
				// Memory comes from the unmanaged heap, so the record keeps a fixed address that
				// the pointer field can hold across garbage collections.
				ZenrolioSerialMsg* message = (ZenrolioSerialMsg*) Marshal.AllocHGlobal(sizeof(ZenrolioSerialMsg)).ToPointer();
				bool constructed = false;
				// If Construct throws, the finally block frees the fresh allocation, since no
				// field points at it yet and nothing else could release it.
				try
				{
					m_Message = ZenrolioSerialMsg.Construct(message);
					constructed = true;
				}
				finally
				{
					if(!constructed)
					{
						Marshal.FreeHGlobal(new IntPtr(message));
					}
				}
			}
		}

		/// <summary>Releases the native message when finalizing</summary>
		private void FinalizeMessage()
		{
			// Release checks for a null pointer, so running here after an earlier Dispose frees
			// nothing twice.
			Release();
		}

		/// <summary>Create a reply message with no parameters</summary>
		public SerialMsg NewFullAcknowledgeReply()
		{
			SerialMsg retVal = NewReply();
			unsafe
			{
				// NewReply has already copied code and subcode, set the reply flag and swapped the
				// addresses; this call then works on the reply using both records.
				ZenrolioSerialMsg.SetNoParamsReply(retVal.m_Message, m_Message);
			}
			return retVal;
		}

		public void ClearParameters()
		{
			unsafe
			{
				ZenrolioSerialMsg.ClearParameters(m_Message);
			}
		}

		public ErrSerialCodes ParseError
		{
			get
			{
				return m_ParseError;
			}
		}

		public static ushort BroadcastAddress
		{
			get
			{
				return 0xffff;
			}
		}

		public static ushort InvalidAddress
		{
			get
			{
				return 0xfffd;
			}
		}

		public int GetLongValue(int index)
		{
			unsafe
			{
				return ZenrolioSerialMsg.GetLongValue(m_Message, (ushort) index);
			}
		}

		public override string ToString()
		{
			byte[] serialMsg = FormatMessage();
			// ASCII decoding maps each byte to one character, so the string is as long as the
			// formatted byte array.
			return Encoding.ASCII.GetString(serialMsg,0,serialMsg.Length);
		}

		public bool Nak
		{
			get
			{
				return m_Nak;
			}
			set
			{
				m_Nak = value;
			}
		}

		public void SetParm(int index, int value)
		{
			unsafe
			{
				// The int is narrowed to short, so only its low 16 bits are stored: 70000 becomes
				// 4464.
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.INT, 0);
			}
		}

		public void SetParm(int index, bool value, sbyte modifier)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, value ? (short) 1 : (short) 0, ParmFlags.BOOL, modifier);
			}
		}

		public void SetParm(int index, byte value, sbyte modifier)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.U8, modifier);
			}
		}

		public void SetParm(int index, ushort value, sbyte modifier)
		{
			unsafe
			{
				// The cast keeps the bit pattern: 65535 is stored as the short -1, with the U16
				// kind recorded beside it.
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.U16, modifier);
			}
		}

		public void SetParm(int index, short value, sbyte modifier)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, value, ParmFlags.INT, modifier);
			}
		}

		public void SetParm(int index, bool value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, value ? (short) 1 : (short) 0, ParmFlags.BOOL, 0);
			}
		}

		public void SetParm(int index, byte value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.U8, 0);
			}
		}

		public void SetParm(int index, short value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, value, ParmFlags.INT, 0);
			}
		}

		public void SetParm(int index, ushort value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.U16, 0);
			}
		}

		public void SetParm(ushort index, long value)
		{
			unsafe
			{
				// Unlike the other overloads, the value is passed as an int, the index arrives as
				// a ushort, and no modifier is given.
				ZenrolioSerialMsg.SetValue(m_Message, index, (int) value, ParmFlags.HEX);
			}
		}

		public void SetParm2(int index, int value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.HEX2, 0);
			}
		}

		public void SetParm4(int index, int value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, (ushort) index, (short) value, ParmFlags.HEX4, 0);
			}
		}

		public void SetDelimiter(int index, char value)
		{
			ushort fullIndex = (ushort) index;
			unsafe
			{
				ZenrolioSerialMsg.SetValue(m_Message, fullIndex, (short) value, ParmFlags.DELIMITER, 0);
				// Both calls use the same narrowed index, so SetDelimiterLast works on the entry
				// just written.
				ZenrolioSerialMsg.SetDelimiterLast(m_Message, fullIndex);
			}
		}

		public void SetModifier(int index, char mod)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetModifier(m_Message, (ushort) index, (byte) mod);
			}
		}

		public string EncodedMessage
		{
			get
			{
				// Without raw text set through SetEncodedMessageBytes, a null or empty value falls
				// back to formatting the current record.
				if(string.IsNullOrEmpty(m_EncodedMessage))
				{
					return ToString();
				}
				return m_EncodedMessage;
			}
		}

		internal void SetEncodedMessageBytes(byte[] byteArray, int index, int length)
		{
			// The range runs from index to index+length-1: an index of 3 and a length of 5 take
			// bytes 3 through 7.
			m_EncodedMessage = Encoding.ASCII.GetString(byteArray, index, length);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Disposing or not, the native message is released, so the finalizer path frees it as
			// well.
			Release();
		}

		public void Dispose()
		{
			this.Dispose(true);
			// Release has already run, so the finalizer has nothing left to do and is skipped.
			GC.SuppressFinalize(this);
		}

		~SerialMsg()
		{
			FinalizeMessage();
		}

		/// <summary>Frees the native message; later calls do nothing.</summary>
		public void Release()
		{
			unsafe
			{
				if(m_Message != null)
				{
					// Nulling the pointer after freeing turns later calls to Release, Dispose or
					// the finalizer into no-ops.
					Marshal.FreeHGlobal(new IntPtr(m_Message));
					m_Message = null;
				}
			}
		}

		public object Clone()
		{
			// The clone gets its own allocation, and the struct assignment then copies the whole
			// record into it, so the two objects release separate blocks.
			SerialMsg retVal = new SerialMsg();
			unsafe
			{
				*retVal.m_Message = *m_Message;
			}
			retVal.m_ParseError = m_ParseError;
			retVal.m_Nak = m_Nak;
			// The raw text is shared by reference; strings are immutable, so neither object can
			// change it for the other.
			retVal.m_EncodedMessage = m_EncodedMessage;
			return retVal;
		}

		/// <summary>Create a reply with the same code and subcode, sent back to the source</summary>
		public SerialMsg NewReply()
		{
			SerialMsg retVal = new SerialMsg();
			unsafe
			{
				retVal.m_Message->Code = m_Message->Code;
				retVal.m_Message->SubCode = m_Message->SubCode;
				// Only the Reply flag is set, which replaces any Request or Acknowledge bits the
				// source message carried.
				retVal.m_Message->Flags = ZenrolioSerialMsg.MsgFlags.Reply;
				// Source and destination are swapped so the reply goes back to the sender: a
				// message from 5 to 12 gives a reply from 12 to 5.
				retVal.m_Message->SourceAddress = m_Message->DestAddress;
				retVal.m_Message->DestAddress = m_Message->SourceAddress;
			}
			return retVal;
		}

		public KCode Code
		{
			get
			{
				unsafe
				{
					return new KCode(m_Message->Code);
				}
			}
			set
			{
				unsafe
				{
					m_Message->Code = value.Code;
				}
			}
		}

		public KCode SubCode
		{
			get
			{
				unsafe
				{
					return new KCode(m_Message->SubCode);
				}
			}
		}

		public bool IsRequest
		{
			get
			{
				return HasFlag(ZenrolioSerialMsg.MsgFlags.Request);
			}
		}

		/// <summary>True when the message began with "$": it asks for an acknowledgement</summary>
		public bool Acknowledge
		{
			get
			{
				return HasFlag(ZenrolioSerialMsg.MsgFlags.Acknowledge);
			}
		}

		/// <summary>True when the message began with "$$": it asks for a reply that repeats its values</summary>
		public bool FullAcknowledge
		{
			get
			{
				return HasFlag(ZenrolioSerialMsg.MsgFlags.FullAcknowledge);
			}
		}

		public ushort SourceAddress
		{
			get
			{
				unsafe
				{
					return m_Message->SourceAddress;
				}
			}
			set
			{
				unsafe
				{
					m_Message->SourceAddress = value;
				}
			}
		}

		public ushort DestAddress
		{
			get
			{
				unsafe
				{
					return m_Message->DestAddress;
				}
			}
			set
			{
				unsafe
				{
					m_Message->DestAddress = value;
				}
			}
		}

		public int NumberParms
		{
			get
			{
				unsafe
				{
					return m_Message->NumberParms;
				}
			}
		}

		public void SetParm(int index, string value)
		{
			unsafe
			{
				ZenrolioSerialMsg.SetText(m_Message, (ushort) index, value);
			}
		}

		public int GetValue(int index)
		{
			return GetLongValue(index);
		}

		public string GetString(int index)
		{
			unsafe
			{
				return ZenrolioSerialMsg.GetString(m_Message, index);
			}
		}

		public bool IsNumberParm(int index)
		{
			// Out-of-range indexes return false before the native record is read, so callers can
			// probe any index.
			if(index < 0 || index >= NumberParms)
			{
				return false;
			}
			unsafe
			{
				ParmFlags kind = ZenrolioSerialMsg.GetKind(m_Message, index);
				// Every kind other than text and delimiter counts as a number, including BOOL and
				// the HEX kinds.
				return kind != ParmFlags.TEXT && kind != ParmFlags.DELIMITER;
			}
		}

		/// <summary>The modifier character of a parameter, or '\0' when it has none</summary>
		public char GetModifier(int index)
		{
			unsafe
			{
				return ZenrolioSerialMsg.GetModifier(m_Message, index);
			}
		}

		public byte[] FormatMessage()
		{
			unsafe
			{
				return ZenrolioSerialMsg.Format(m_Message);
			}
		}

		/// <summary>Fills the message from the one that starts at buffer[index]; ParseError tells how it went</summary>
		public void ParseMessage(byte[] buffer, int index)
		{
			unsafe
			{
				// The outcome replaces any earlier ParseError. This method leaves the stored raw
				// text alone; the formatter attaches that afterwards through
				// SetEncodedMessageBytes.
				m_ParseError = ZenrolioSerialMsg.Parse(m_Message, buffer, index);
			}
		}

		private bool HasFlag(ZenrolioSerialMsg.MsgFlags flag)
		{
			unsafe
			{
				// A flag counts as set when any of its bits is present in the record's flags.
				return (m_Message->Flags & flag) != 0;
			}
		}

		/// <summary>
		/// This unmanaged record is freed only by this object. Like the other fields it is
		/// NonSerialized, so runtime serialization carries none of the message state.
		/// </summary>
		[NonSerialized] unsafe ZenrolioSerialMsg* m_Message;
		[NonSerialized] ErrSerialCodes m_ParseError;
		[NonSerialized] bool m_Nak;
		[NonSerialized] string m_EncodedMessage;
	}
}
