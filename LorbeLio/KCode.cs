/*
 * Packs a code of up to four ASCII characters into one unsigned number, one character per byte
 * with the first character in the highest byte used, and unpacks it by reading the bytes from high
 * to low and skipping zeros. Equality and hashing compare only the number.
 */
using System;
using System.Text;

namespace LorbeLio
{
    /// <summary>
    /// A message code or subcode of up to four characters, held as one number; the number is 0
    /// when there is no code.
    /// </summary>
    [Serializable]
    public struct KCode
    {
        /// <summary>The most characters a code holds.</summary>
        public const int MaxLength = 4;

        /// <summary>
        /// For example "AB" is ('A' &lt;&lt; 8) | 'B', which is 0x4142, and both the empty string
        /// and default(KCode) give 0.
        /// </summary>
        private readonly uint code;

        public KCode(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            if (text.Length > MaxLength)
            {
                throw new ArgumentException("A code has at most " + MaxLength + " characters", "text");
            }
            uint packed = 0;
            foreach (char c in text)
            {
                // A zero character is refused because ToString reads zero bytes as no character,
                // and characters above 127 would not fit in one byte.
                if (c == 0 || c > 127)
                {
                    throw new ArgumentException("A code holds only ASCII characters", "text");
                }
                packed = (packed << 8) | c;
            }
            code = packed;
        }

        /// <summary>
        /// Takes any number without checks; a zero byte between characters is simply skipped by
        /// ToString.
        /// </summary>
        internal KCode(uint code)
        {
            this.code = code;
        }

        /// <summary>The characters packed into one number, 0 for no code.</summary>
        public uint Code
        {
            get { return code; }
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder(MaxLength);
            // The shifts run 24, 16, 8 and 0, so 0x00004142 skips its two zero bytes and prints
            // "AB".
            for (int shift = 8 * (MaxLength - 1); shift >= 0; shift -= 8)
            {
                char c = (char)((code >> shift) & 0xff);
                if (c != 0)
                {
                    text.Append(c);
                }
            }
            return text.ToString();
        }

        public override bool Equals(object obj)
        {
            return obj is KCode && ((KCode)obj).code == code;
        }

        public override int GetHashCode()
        {
            return code.GetHashCode();
        }

        public static bool operator ==(KCode left, KCode right)
        {
            return left.code == right.code;
        }

        public static bool operator !=(KCode left, KCode right)
        {
            return left.code != right.code;
        }
    }
}
