/*
 * Hashes a whole file with SHA1 by streaming it through ComputeHash, and returns the 20-byte
 * result as 40 uppercase hex characters. The file is opened read-only and must already exist,
 * because FileMode.Open throws when it does not.
 */
using System.IO;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;

namespace Common.Crypto
{
    /// <summary>
    /// This is a hash implementation using the SHA1 cryptographic 
    /// hash function.  This accepts a file as input and returns
    /// its hash as a hexadecimal string.
    /// </summary>
    public static class SHA1File
    {
        /// <summary>
        /// Computes the SHA1 hash of inputFile and returns it as
        /// an upper-case hexadecimal string.
        /// </summary>
        /// <param name="inputFile">  The name of  the input file</param>
        public static string SHA1HashFile(string inputFile)
        {
            SHA1 sha = new SHA1CryptoServiceProvider();
            byte[] result;

            // The file is only read, and it is closed even when hashing throws.
            using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
            {
                result = sha.ComputeHash(fs);
            }

            // we are done hashing. Now convert the binary hash value
            // to a string:

            StringBuilder sb = new StringBuilder();

            // fill the StringBuilder object with binary data in a loop:
            for (int i = 0; i < result.Length; i++)
            {
                // "X2" gives two uppercase digits per byte, so this text differs in case from the
                // lowercase hex produced by Hash.
                sb.Append(result[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            // convert the StringBuilder object to a string:
            return sb.ToString();
        }
    }
}
