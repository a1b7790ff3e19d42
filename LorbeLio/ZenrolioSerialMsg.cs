/*
 * Holds one protocol message in a fixed-size block that is handled only through pointers.
 * Construct must run first; it zeroes the block and marks DelimiterLast as unset, while
 * ClearParameters resets everything except the header fields. Each parameter index has a value, a
 * kind and a modifier byte, and text parameters also have a start and a length in a shared byte
 * buffer that is kept packed from zero. Format writes the block as UTF-8 protocol text. Parse cuts
 * one message out of a byte array and reads, in order, the acknowledge marks, the code, the
 * subcode, the request or reply mark and the parameters, returning kErrBitError on the first bad
 * part.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace LorbeLio
{
    /// <summary>
    /// The message block that SerialMsg allocates (1056 bytes): code, subcode, flags, addresses
    /// and up to MaxParms parameters, the text of the text parameters kept in one buffer. It
    /// formats itself as protocol text and parses protocol text into itself:
    /// ( [$ or $$] CODE [+SUBCODE] [? or !] parameters ), where a parameter is a number with an
    /// optional one-letter modifier before it, 0x and hexadecimal digits, one delimiter character
    /// or quoted text with backslash escapes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct ZenrolioSerialMsg
    {
        public const int MaxParms = 16;
        /// <summary>
        /// The room for the text of all text parameters together, not for each one.
        /// </summary>
        private const int TextSize = 876;

        [Flags]
        public enum MsgFlags : ushort
        {
            None = 0,
            Request = 1,
            Reply = 2,
            Acknowledge = 4,
            FullAcknowledge = 8
        }

        /// <summary>
        /// A packed KCode value, where 0 means no code.
        /// </summary>
        public uint Code;
        public uint SubCode;
        public MsgFlags Flags;
        public ushort SourceAddress;
        public ushort DestAddress;
        public ushort NumberParms;
        public ushort DelimiterLast;
        /// <summary>
        /// The number of bytes of text in use; all text is kept packed from 0, with no gaps.
        /// </summary>
        private ushort textUsed;
        private fixed int values[MaxParms];
        private fixed byte kinds[MaxParms];
        private fixed byte modifiers[MaxParms];
        private fixed ushort textStart[MaxParms];
        private fixed ushort textLength[MaxParms];
        private fixed byte text[TextSize];

        /// <summary>
        /// Format writes every message with this code as a reply.
        /// </summary>
        private static readonly uint ErrCode = new KCode("ERR").Code;

        public static ZenrolioSerialMsg* Construct(ZenrolioSerialMsg* message)
        {
            *message = new ZenrolioSerialMsg();
            // ushort.MaxValue stands for no delimiter set; every other field starts at zero.
            message->DelimiterLast = ushort.MaxValue;
            return message;
        }

        /// <summary>Makes reply an answer to request that carries no parameters.</summary>
        public static void SetNoParamsReply(ZenrolioSerialMsg* reply, ZenrolioSerialMsg* request)
        {
            reply->Code = request->Code;
            reply->SubCode = request->SubCode;
            reply->Flags = MsgFlags.Reply;
            // ClearParameters keeps the flags and codes just set, along with the addresses the
            // reply already had.
            ClearParameters(reply);
        }

        public static void ClearParameters(ZenrolioSerialMsg* message)
        {
            // Construct wipes the whole block, text included, so the header fields are saved first
            // and restored after it; DelimiterLast is not kept.
            MsgFlags flags = message->Flags;
            uint code = message->Code, subCode = message->SubCode;
            ushort source = message->SourceAddress, dest = message->DestAddress;
            Construct(message);
            message->Flags = flags;
            message->Code = code;
            message->SubCode = subCode;
            message->SourceAddress = source;
            message->DestAddress = dest;
        }

        public static int GetLongValue(ZenrolioSerialMsg* message, ushort index)
        {
            // Only indices below NumberParms are accepted; any other index throws.
            CheckIndex(message, index);
            return message->values[index];
        }

        public static void SetValue(ZenrolioSerialMsg* message, ushort index, short value, ParmFlags flags, sbyte modifier)
        {
            int stored;
            // For example, -1 is stored as 1 for BOOL, 255 for U8, -1 for INT and 65535 for any
            // other kind.
            switch (flags)
            {
                case ParmFlags.BOOL:
                    stored = (value != 0) ? 1 : 0;
                    break;
                case ParmFlags.U8:
                    stored = (byte)value;
                    break;
                case ParmFlags.INT:
                    stored = value;
                    break;
                default:
                    stored = (ushort)value;
                    break;
            }
            Store(message, index, stored, flags, (byte)modifier);
        }

        public static void SetValue(ZenrolioSerialMsg* message, ushort index, int value, ParmFlags flags)
        {
            // Stores the value unchanged, with no modifier.
            Store(message, index, value, flags, 0);
        }

        public static void SetText(ZenrolioSerialMsg* message, ushort index, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // Store runs first and frees any old text at this index before room is measured, so
            // replacing a 10-byte text with a 12-byte one needs only 2 more free bytes.
            Store(message, index, 0, ParmFlags.TEXT, 0);
            if (message->textUsed + bytes.Length > TextSize)
            {
                throw new ArgumentException("The message has no room for more text", "value");
            }
            message->textStart[index] = message->textUsed;
            message->textLength[index] = (ushort)bytes.Length;
            // New text always goes at the end of the used part of the buffer.
            Marshal.Copy(bytes, 0, new IntPtr(message->text + message->textUsed), bytes.Length);
            message->textUsed += (ushort)bytes.Length;
        }

        public static void SetDelimiterLast(ZenrolioSerialMsg* message, ushort index)
        {
            message->DelimiterLast = index;
        }

        public static void SetModifier(ZenrolioSerialMsg* message, ushort index, byte modifier)
        {
            // The index is checked only against MaxParms, and NumberParms does not change; a later
            // Store at this index overwrites the modifier.
            if (index >= MaxParms)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            message->modifiers[index] = modifier;
        }

        public static ParmFlags GetKind(ZenrolioSerialMsg* message, int index)
        {
            CheckIndex(message, index);
            return (ParmFlags)message->kinds[index];
        }

        public static char GetModifier(ZenrolioSerialMsg* message, int index)
        {
            // Unlike GetKind, this gives '\0' for an index that is out of range instead of
            // throwing.
            return (index >= 0 && index < message->NumberParms) ? (char)message->modifiers[index] : '\0';
        }

        /// <summary>The text of a text parameter, or how any other parameter is written.</summary>
        public static string GetString(ZenrolioSerialMsg* message, int index)
        {
            // GetKind throws for an index that is out of range, so GetString does too.
            if (GetKind(message, index) != ParmFlags.TEXT)
            {
                return FormatValue(message, index);
            }
            return Encoding.UTF8.GetString(message->text + message->textStart[index], message->textLength[index]);
        }

        public static byte[] Format(ZenrolioSerialMsg* message)
        {
            StringBuilder builder = new StringBuilder("(");
            // FullAcknowledge is tested first because Parse sets both bits for "$$"; either way,
            // only one mark is written.
            if ((message->Flags & MsgFlags.FullAcknowledge) != 0)
            {
                builder.Append("$$");
            }
            else if ((message->Flags & MsgFlags.Acknowledge) != 0)
            {
                builder.Append('$');
            }
            // A code of 0 writes nothing here, since KCode skips zero bytes.
            builder.Append(new KCode(message->Code));
            if (message->SubCode != 0)
            {
                builder.Append('+').Append(new KCode(message->SubCode));
            }
            // If both Request and Reply are set, both marks are written, "?" before "!".
            if ((message->Flags & MsgFlags.Request) != 0)
            {
                builder.Append('?');
            }
            // An error message is always a reply.
            bool reply = (message->Flags & MsgFlags.Reply) != 0 || message->Code == ErrCode;
            if (reply)
            {
                builder.Append('!');
            }
            for (int index = 0; index < message->NumberParms; ++index)
            {
                // No space follows "!": a reply with code ABC and parameters 5 and "x" is written
                // (ABC!5 "x"), and a request with the same parameters is written (ABC? 5 "x").
                if (index > 0 || !reply)
                {
                    builder.Append(' ');
                }
                if (GetKind(message, index) == ParmFlags.TEXT)
                {
                    // Backslashes are escaped before quotes; the other order would double the
                    // backslash added for each quote, so a"b would come out as a\\"b instead of
                    // a\"b.
                    builder.Append('"').Append(GetString(message, index).Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                }
                else
                {
                    if (message->modifiers[index] != 0)
                    {
                        // For example, modifier 'V' with value 3 is written V3, which the parser
                        // splits back into 'V' and 3.
                        builder.Append((char)message->modifiers[index]);
                    }
                    builder.Append(FormatValue(message, index));
                }
            }
            builder.Append(')');
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Parses the message that starts with the '(' at data[index] into the block.
        /// </summary>
        public static ErrSerialCodes Parse(ZenrolioSerialMsg* message, byte[] data, int index)
        {
            // Construct runs first, so a failed parse never leaves parameters from an earlier
            // message in the block.
            Construct(message);
            string source = Cut(data, index);
            if (source == null)
            {
                return ErrSerialCodes.kErrBitError;
            }
            // Starts just past the '('.
            int at = 1;
            if (source.StartsWith("($$", StringComparison.Ordinal))
            {
                message->Flags |= MsgFlags.FullAcknowledge | MsgFlags.Acknowledge;
                at = 3;
            }
            else if (source.StartsWith("($", StringComparison.Ordinal))
            {
                message->Flags |= MsgFlags.Acknowledge;
                at = 2;
            }
            // An empty code packs to 0 and is refused.
            if (!ParseCode(source, ref at, out message->Code) || message->Code == 0)
            {
                return ErrSerialCodes.kErrBitError;
            }
            // Indexing stays inside the string because every scan stops at the final ')', which
            // Cut guarantees lies outside quoted text.
            if (source[at] == '+')
            {
                ++at;
                if (!ParseCode(source, ref at, out message->SubCode) || message->SubCode == 0)
                {
                    return ErrSerialCodes.kErrBitError;
                }
            }
            if (source[at] == '?')
            {
                message->Flags |= MsgFlags.Request;
                ++at;
            }
            else if (source[at] == '!')
            {
                message->Flags |= MsgFlags.Reply;
                ++at;
            }
            // Blanks are skipped before each parameter, and ')' ends the message; a 17th parameter
            // reaches index 16 and fails.
            for (ushort parm = 0; ; ++parm)
            {
                while (source[at] == ' ' || source[at] == '\t')
                {
                    ++at;
                }
                if (source[at] == ')')
                {
                    return ErrSerialCodes.kErrNone;
                }
                if (parm >= MaxParms || !ParseParm(message, parm, source, ref at))
                {
                    return ErrSerialCodes.kErrBitError;
                }
            }
        }

        /// <summary>
        /// NumberParms grows to index + 1, so storing at index 3 of an empty message makes indices
        /// 0 to 2 count as parameters with whatever values Construct or earlier calls left there.
        /// </summary>
        private static void Store(ZenrolioSerialMsg* message, ushort index, int value, ParmFlags flags, byte modifier)
        {
            if (index >= MaxParms)
            {
                throw new ArgumentOutOfRangeException("index", "A message holds at most " + MaxParms + " parameters");
            }
            RemoveText(message, index);
            message->values[index] = value;
            message->kinds[index] = (byte)flags;
            message->modifiers[index] = modifier;
            if (message->NumberParms <= index)
            {
                message->NumberParms = (ushort)(index + 1);
            }
        }

        /// <summary>Frees the text a parameter held, moving the later text down.</summary>
        private static void RemoveText(ZenrolioSerialMsg* message, ushort index)
        {
            int length = message->textLength[index];
            // Nothing moves unless the index is a current text parameter with some text.
            if (index >= message->NumberParms || message->kinds[index] != (byte)ParmFlags.TEXT || length == 0)
            {
                return;
            }
            int start = message->textStart[index];
            // For example, with "ab" at 0 and "cde" at 2 and textUsed 5, removing "ab" moves bytes
            // 2 to 4 down to 0 to 2, changes the other start from 2 to 0 and leaves textUsed at 3.
            for (int i = start; i + length < message->textUsed; ++i)
            {
                message->text[i] = message->text[i + length];
            }
            for (int parm = 0; parm < message->NumberParms; ++parm)
            {
                // Only texts that start after the removed one move down.
                if (message->textStart[parm] > start)
                {
                    message->textStart[parm] -= (ushort)length;
                }
            }
            message->textUsed -= (ushort)length;
            message->textLength[index] = 0;
        }

        private static void CheckIndex(ZenrolioSerialMsg* message, int index)
        {
            if (index < 0 || index >= message->NumberParms)
            {
                throw new ArgumentOutOfRangeException("index");
            }
        }

        private static string FormatValue(ZenrolioSerialMsg* message, int index)
        {
            int value = message->values[index];
            switch ((ParmFlags)message->kinds[index])
            {
                case ParmFlags.HEX:
                    // A negative value prints as its two's complement, so -1 is written
                    // 0xFFFFFFFF; HEX2 and HEX4 pad with zeros, so 10 as HEX2 is 0x0A.
                    return "0x" + value.ToString("X", CultureInfo.InvariantCulture);
                case ParmFlags.HEX2:
                    return "0x" + value.ToString("X2", CultureInfo.InvariantCulture);
                case ParmFlags.HEX4:
                    return "0x" + value.ToString("X4", CultureInfo.InvariantCulture);
                case ParmFlags.DELIMITER:
                    // A delimiter's value is its character code, written back as that single
                    // character.
                    return ((char)value).ToString();
                default:
                    return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The message text from its '(' to its ')', or null when it does not end. As the
        /// formatter's scan does, a CR or LF ends quoted text too.
        /// </summary>
        private static string Cut(byte[] data, int index)
        {
            // The scan starts after the '(' at index. Inside quotes a backslash skips the next
            // byte, so an escaped quote does not end the text, and a CR or LF gives null; the
            // first ')' outside quotes ends the message and is included in the result.
            bool inText = false;
            for (int i = index + 1; i < data.Length; ++i)
            {
                byte c = data[i];
                if (inText && c == '\\')
                {
                    ++i;
                }
                else if (c == '"')
                {
                    inText = !inText;
                }
                else if (inText && (c == '\r' || c == '\n'))
                {
                    return null;
                }
                else if (!inText && c == ')')
                {
                    return Encoding.UTF8.GetString(data, index, i - index + 1);
                }
            }
            return null;
        }

        private static bool ParseCode(string source, ref int at, out uint code)
        {
            int start = at;
            // The code runs up to the first separator, quote or ')'; five or more characters, such
            // as ABCDE, fail here before KCode is built, and KCode refuses NUL or non-ASCII
            // characters.
            while ("+?! \t)".IndexOf(source[at]) < 0 && source[at] != '"')
            {
                ++at;
            }
            code = 0;
            if (at - start > KCode.MaxLength)
            {
                return false;
            }
            try
            {
                code = new KCode(source.Substring(start, at - start)).Code;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static bool ParseParm(ZenrolioSerialMsg* message, ushort parm, string source, ref int at)
        {
            if (source[at] == '"')
            {
                StringBuilder content = new StringBuilder();
                // A backslash is dropped and the character after it is taken as it stands, which
                // undoes Format's \\ and \" escapes.
                for (++at; source[at] != '"'; ++at)
                {
                    if (source[at] == '\\')
                    {
                        ++at;
                    }
                    content.Append(source[at]);
                }
                // Steps past the closing quote.
                ++at;
                SetText(message, parm, content.ToString());
                return true;
            }
            int start = at;
            while (" \t)\"".IndexOf(source[at]) < 0)
            {
                ++at;
            }
            string token = source.Substring(start, at - start);
            byte modifier = 0;
            // A leading ASCII letter counts as a modifier only when more characters follow, so V3
            // gives modifier 'V' and value 3, while a lone x stays a delimiter.
            if (token.Length > 1 && char.IsLetter(token[0]) && token[0] < 128)
            {
                modifier = (byte)token[0];
                token = token.Substring(1);
            }
            int value;
            // Hexadecimal fills all 32 bits, so 0xFFFFFFFF parses as -1; the kind is always HEX,
            // so 0x0A is written back as 0xA.
            if (token.StartsWith("0x", StringComparison.Ordinal)
                && int.TryParse(token.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                Store(message, parm, value, ParmFlags.HEX, modifier);
            }
            else if (int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            {
                Store(message, parm, value, ParmFlags.INT, modifier);
            }
            else if (token.Length == 1 && modifier == 0)
            {
                Store(message, parm, token[0], ParmFlags.DELIMITER, 0);
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
