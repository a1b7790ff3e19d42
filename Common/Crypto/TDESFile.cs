/*
 * Encrypts or decrypts a file into another file with TripleDES, using a key and IV fixed in the
 * class so that DecryptData can read back what EncryptData wrote. Both methods read the input in
 * 10240-byte blocks and write them through a CryptoStream layered over the output file. Closing
 * that stream writes the final block and closes the file. Each method returns true on success and
 * false after logging the failures it catches.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

using Common.Logging;

namespace Common.Crypto
{
    /// <summary>
    /// This is an encryption implementation using the TDES
    /// cipher.  This mainly accepts as input files and writes
    /// output files without having to do anymore then call the function.
    /// </summary>
	public static class TDESFile
	{
        /// <summary>
        /// This method returns the "key" this function will have
        /// it returns this as an array of bytes
        /// </summary>
        /// <remarks> This method is not intended to be called directly</remarks>
        private static byte[] GetZenrolioTDESKey()
        {
            // TripleDES takes a 16- or 24-byte key; these 24 ASCII bytes serve as the key in both
            // directions.
            byte[] key = Encoding.ASCII.GetBytes("TDES_KEY_PLACEHOLDER_24B");
            return key;
        }
        /// <summary>
        /// This method returns the "IV" this function will have
        /// it returns this as an array of bytes
        /// </summary>
        /// <remarks> This method is not intended to be called directly</remarks>
        private static byte[] GetZenrolioTDESIV()
        {
            // The IV length must equal the 8-byte TripleDES block size.
            byte[] IV = Encoding.ASCII.GetBytes("IV_PLCHD");
            return IV;
        }

        /// <summary>
        /// This is the method where inName is the file to be 
        /// encrypted, and outName is the name of the file you want
        /// the output to be in.
        /// </summary>
        /// <param name="inName">  The name of  the input file</param>
        /// <param name="outName"> The name of the output file</param>
        public static bool EncryptData(string inName, string outName)
        {
            bool success = false;

            try
            {
                FileStream fsr = new FileStream(inName, FileMode.Open, FileAccess.Read);
                // OpenOrCreate on its own would leave the tail of a longer existing file in place.
                FileStream fsw = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);

                // Note: we have to set the length to 0, since we use the same file 
                // stream for different files during the iteration process
                fsw.SetLength(0);

                byte[] buffer = new byte[10240];
                long pos = 0;
                long length = fsr.Length;
                int numRead;

                // The provider's default CBC mode with PKCS7 padding always adds at least one byte
                // and rounds the output up to a multiple of 8: 10 plaintext bytes become 16, and
                // 16 become 24.
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                CryptoStream crStream = new CryptoStream(fsw, tdes.CreateEncryptor(GetZenrolioTDESKey(), GetZenrolioTDESIV()), CryptoStreamMode.Write);

                // this is the manual, loop-based encryption
                while (pos < length)
                {
                    // For a 25000-byte file the reads return 10240, 10240 and 4520 bytes, and the
                    // loop stops when pos reaches the length measured before reading.
                    numRead = fsr.Read(buffer, 0, buffer.Length);
                    crStream.Write(buffer, 0, numRead);
                    pos += numRead;
                }

                fsr.Close();
                // Close flushes the padded final block into fsw and closes it; without it the
                // output would be cut short.
                crStream.Close();

                success = true;
            }
            catch (IOException e)
            {
                // Only IOException is caught here; other exceptions, such as
                // UnauthorizedAccessException, propagate to the caller.
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Failed to encrypt file [" + e.Message + "]");
            }
            return success;
        }   // execute_Encryption

        /// <summary>
        /// Used to Decrypt standard input into output
        /// </summary>
        /// <param name="inName">Standard input</param>
        /// <param name="outName">Name of file saved as</param>
        public static bool DecryptData(string inName, string outName)
        {
            bool success = false;
            try
            {
                FileStream fsr = new FileStream(inName, FileMode.Open, FileAccess.Read);
                FileStream fsw = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);

                // Note: we have to set the length to 0, since we use the same file 
                // stream for different files during the iteration process
                fsw.SetLength(0);
                
                byte[] buffer = new byte[10240];
                long pos = 0;
                long length = fsr.Length;
                int numRead;

                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                // Decryption needs the same key, IV, mode and padding as EncryptData.
                CryptoStream crStream = new CryptoStream(fsw, tdes.CreateDecryptor(GetZenrolioTDESKey(), GetZenrolioTDESIV()), CryptoStreamMode.Write);

                // this is the manual, loop-based decryption
                while (pos < length)
                {
                    numRead = fsr.Read(buffer, 0, buffer.Length);
                    crStream.Write(buffer, 0, numRead);
                    pos += numRead;
                }

                fsr.Close();
                // With a wrong key or a damaged file the padding check usually fails here and
                // throws CryptographicException, which the handler below turns into false.
                crStream.Close();

                success = true;
            }
            catch (IOException e)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Failed to decrypt file [" + e.Message + "]");
            }
            catch (CryptographicException e)
            {
                EngineeringLog.LogEvent(LogManager.Severity.Error, "Failed to decrypt file [" + e.Message + "]");
            }
            return success;
        }   // execute_decryption
    }
}
