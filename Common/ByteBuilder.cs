/*
 * Collects bytes in first-in, first-out order and returns them as one array. Static helpers copy a
 * slice out of an array, overwrite part of an array, and compare two arrays element by element.
 * Appending never removes anything, so ToBytes can be called repeatedly, and each call returns a
 * new array holding everything appended so far.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Used to build up bytes
    /// </summary>
    public class ByteBuilder
    {
        private Queue<byte> m_storage;

        /// <summary>
        /// Constructor
        /// </summary>
        public ByteBuilder()
        {
            m_storage = new Queue<byte>();
        }

        /// <summary>
        /// Append one byte
        /// </summary>
        /// <param name="input"></param>
        public void Append(byte input)
        {
            m_storage.Enqueue(input);
        }

        /// <summary>
        /// Append a list of bytes
        /// </summary>
        /// <param name="input"></param>
        public void Append(IEnumerable<byte> input)
        {
            foreach (byte currentByte in input)
            {
                m_storage.Enqueue(currentByte);
            }
        }

        /// <summary>
        /// Each sequence is appended whole before the next one, so Append(new byte[]{1,2}, new
        /// byte[]{3}) yields 1,2,3.
        /// </summary>
        public void Append(params IEnumerable<byte>[] list)
        {
            foreach (IEnumerable<byte> bytes in list)
            {
                Append(bytes);
            }
        }

        /// <summary>
        /// Current size of the queue
        /// </summary>
        public int Length
        {
            get
            {
                return m_storage.Count;
            }
        }
        /// <summary>
        /// Convert a queue into a byte array
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            // Queue.ToArray copies in enqueue order and leaves the queue unchanged.
            return m_storage.ToArray();
        }

        /// <summary>
        /// Helper function to convert a byte array into a smaller byte array
        /// </summary>
        /// <param name="storage"></param>
        /// <param name="indexStart"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static byte[] SubBytes(byte[] storage, int indexStart, int length)
        {
            // Example: SubBytes({10,20,30,40,50}, 1, 3) copies indexes 1 to 3 and returns
            // {20,30,40}; a range that runs past the end of storage throws
            // IndexOutOfRangeException part way through.
            byte[] returnBytes = new byte[length];
            int startIndex = indexStart;
            int index = 0;

            while (index < length)
            {
                returnBytes[index] = storage[startIndex];
                ++index;
                ++startIndex;
            }
            return returnBytes;
        }

        /// <summary>
        /// Replace the contents of an existing array with a new array at the given index
        /// </summary>
        /// <param name="copyFrom"></param>
        /// <param name="copyTo"></param>
        /// <param name="indexOffset"></param>
        public static void ReplaceBytes(byte[] copyFrom, byte[] copyTo, int indexOffset)
        {
            // All of copyFrom is written starting at indexOffset, so copyTo needs at least
            // indexOffset + copyFrom.Length elements; copying {7,8} into {0,0,0,0} at offset 1
            // gives {0,7,8,0}.
            int index = 0;
            int offset = indexOffset;

            while (index < copyFrom.Length)
            {
                copyTo[offset] = copyFrom[index];
                ++index;
                ++offset;
            }
        }

        /// <summary>
        /// Different lengths return false at once; otherwise the first differing byte returns
        /// false. A null array throws NullReferenceException.
        /// </summary>
        public static bool ArraysCompareEqual(byte[] value1, byte[] value2)
        {
            if (value1.Length != value2.Length)
            {
                return false;
            }

            for (int index = 0; index < value1.Length; index++)
            {
                if (value1[index] != value2[index])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
