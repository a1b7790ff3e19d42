/*
 * Creates and checks salted SHA1 hashes of text. SHA1Hash encodes the text as UTF-16 and appends a
 * salt, using four random non-zero bytes when none is given. It then hashes the result and returns
 * the hash as 40 lowercase hex characters followed by the salt in hex. Valid takes the salt from
 * everything after the first 40 characters, hashes the password again with it and compares the
 * whole strings. SimpleHash is a separate, unsalted integer hash.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Common.Crypto
{
    public class Hash
    {
        /// <summary>
        /// SHA1 output length in bytes; in hex it takes hashsize*2 = 40 characters, which is where
        /// the salt begins.
        /// </summary>
        private static int hashsize = 20; // Byte Length of hash
        private static int saltsize = 4; // Length of Salt
        private UnicodeEncoding encoding; // Encoding for strings
        private RNGCryptoServiceProvider rng; // Cryptographic Random Number Generator
        private SHA1 sha1; // Used to calculate SHA1 hash

        /// <summary>
        /// Constructor
        /// </summary>
        public Hash()
        {
            encoding = new UnicodeEncoding();
            rng = new RNGCryptoServiceProvider();
            sha1 = SHA1.Create();
        }

        /// <summary>
        /// Convert Bytes to string
        /// </summary>
        private static string bytesToString(byte[] bytes)
        {
            string result = "";
            int size = bytes.Length;
            // Each byte becomes two lowercase hex digits, and values below 16 get a leading zero,
            // so 10 becomes "0a".
            for (int index = 0; index < size; index++) {
                if (bytes[index] < 16)
                    result += "0";
                result += Convert.ToString(bytes[index], 16); 
            }
            return result;
        }

        /// <summary>
        /// Create Salt
        /// </summary>
        public byte[] CreateSalt(int size)
        {
            byte[] salt = new byte[size];
            // GetNonZeroBytes fills every byte with a value from 1 to 255.
            rng.GetNonZeroBytes(salt);
            return salt;
        }

        /// <summary>
        /// Create SHA1 no Salt
        /// </summary>
        public string SHA1Hash(string text)
        {
            // A fresh salt is drawn on each call, so hashing the same text twice gives different
            // strings.
            return SHA1Hash(text, null);
        }

        /// <summary>
        /// Create SHA1 with salt
        /// </summary>
        public string SHA1Hash(string text, Byte[] salt)
        {
            // Generate Salt
            if (salt == null)
            {
                salt = CreateSalt(saltsize);
            }
            byte[] textByteArray = encoding.GetBytes(text);

            // Append Salt
            byte[] fullHash = new byte[textByteArray.Length + salt.Length];
            Array.Copy(textByteArray, fullHash, textByteArray.Length);
            Array.Copy(salt, 0, fullHash, textByteArray.Length, salt.Length);

            // Hash Element
            byte[] bytehash = sha1.ComputeHash(fullHash);
            string stringHash = bytesToString(bytehash);

            // Append salt to the end
            stringHash += bytesToString(salt);
            
            return stringHash; 
        }

        /// <summary>
        /// Extract Salt from hash
        /// </summary>
        private static byte[] extractSalt(string passwordhash)
        {
            byte[] salt = null;
            // A stored hash shorter than 40 characters makes Substring throw. With the default
            // 4-byte salt the remainder is 8 hex characters, giving 4 salt bytes; an odd trailing
            // character is dropped by the integer division.
            string temp = passwordhash.Substring(hashsize*2);
            if (temp.Length >= 0)
            {
                int length = temp.Length / 2;
                salt = new byte[length];
                int current;
                for (int index = 0; index < length; index++)
                {
                    current = Convert.ToInt32(temp.Substring(index * 2, 2), 16);
                    salt[index] = Convert.ToByte(current);
                }
            }
            return salt;
        }

        /// <summary>
        /// Determines if password+hash are valid
        /// </summary>
        public bool Valid(string password, string hash)
        {
            bool result = false;
            byte[] salt = extractSalt(hash);
            if (salt != null) {
                // The recomputed string ends with the same salt hex, so equal strings mean equal
                // SHA1 values for password plus salt.
                string valid = SHA1Hash(password, salt);
                result = valid.Equals(hash);
            }
            return result;
        }

        public static int SimpleHash(string simple)
        {
            int hash=0;
            char c;
            for (int strIndex=0; strIndex < simple.Length; strIndex++)
            {
                c = simple[strIndex];
                // Multiply-by-33 string hash that wraps on overflow in the default unchecked
                // context; "ab" gives 97, then 97*33+98 = 3299.
                hash = hash * 33 + c;
            }
            return hash;
        }
    }
}
