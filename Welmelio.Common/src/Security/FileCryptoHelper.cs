/*
 * Encrypts or decrypts a whole file by opening an input and an output FileStream and passing them
 * to the stream methods of CryptoHelperBase. When input and output paths are equal ignoring case,
 * output goes to the path plus ".tmp", which is moved over the target only after both streams are
 * closed. Encryption takes the blockwise method only when compression is asked for and the file
 * fits in the UInt32 range. Decryption first checks that the input is encrypted and then picks its
 * method from the version IsEncryptedData reports.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Welmelio.Common.IO;

namespace Welmelio.Common.Security
{
    /// <summary>
    /// Helper class to encrypt and decrypt individual files with.
    /// </summary>
    public class FileCryptoHelper : CryptoHelperBase
    {
        /// <summary>
        /// An utility class with cannot be constructed.
        /// </summary>
        private FileCryptoHelper() { }

        /// <summary>
        /// Encrypts a file and saves the result in another file. You can use the same filepath
        /// for the input and output file if you want to overwrite the existing file.
        /// </summary>
        /// <param name="password">The password to encrypt the file with.</param>
        /// <param name="inFullName">The full name to the input file.</param>
        /// <param name="outFullName">The full name to the output file.</param>
        /// <returns>The file integrity hash.</returns>
        public static byte[] EncryptFile(byte[] password, string inFullName, string outFullName)
        {
            // Without the flag compress is false, so this overload always ends in EncryptData.
            return EncryptFile(password, inFullName, outFullName, false);
        }

        /// <summary>
        /// Encrypts a file and saves the result in another file. You can use the same filepath
        /// for the input and output file if you want to overwrite the existing file.
        /// </summary>
        /// <param name="password">The password to encrypt the file with.</param>
        /// <param name="inFullName">The full name to the input file.</param>
        /// <param name="outFullName">The full name to the output file.</param>
        /// <param name="compress">True to compress the output data.</param>
        /// <returns>The file integrity hash.</returns>
        public static byte[] EncryptFile(byte[] password, string inFullName, string outFullName, bool compress)
        {
            // The same path for input and output is written to a work file that replaces it at the end
            string workName = string.Equals(inFullName, outFullName, StringComparison.OrdinalIgnoreCase) ? outFullName + ".tmp" : outFullName;
            // Opened before the try, so a failure here leaves nothing to close; a failure opening
            // the output later still closes this stream in the finally block.
            FileStream inputStream = FileSystemHelper.Open(inFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileStream outputStream = null;

            byte[] integrityHash;

            try
            {
                outputStream = FileSystemHelper.Open(workName, FileMode.Create, FileAccess.Write, FileShare.None);

                // The compress flag is honoured only up to 4294967295 bytes; a 5 GB file with
                // compress true goes to EncryptData instead.
                if (compress && inputStream.Length <= UInt32.MaxValue)
                {
                    integrityHash = EncryptDataBlockwise(password, inputStream, outputStream);
                }
                else
                {
                    integrityHash = EncryptData(password, inputStream, outputStream, false);
                }
            }
            finally
            {
                // Both handles must be released before the move below can replace the target; the
                // move runs only when no exception escaped the try.
                inputStream.Close();
                if (outputStream != null)
                    outputStream.Close();

                inputStream.Dispose();
                if (outputStream != null)
                    outputStream.Dispose();
            }

            // workName differs from outFullName only when ".tmp" was chosen, and the overwrite
            // flag lets the move replace the original input file.
            if (workName != outFullName)
                FileSystemHelper.Move(workName, outFullName, true);

            return integrityHash;
        }

        /// <summary>
        /// Decrypts a file and saves the result in another file. You can use the same filepath
        /// for the input and output file if you want to overwrite the existing file.
        /// </summary>
        /// <param name="password">The password to decrypt the file with.</param>
        /// <param name="inFullName">The full name to the input file.</param>
        /// <param name="outFullName">The full name to the output file.</param>
        public static void DecryptFile(byte[] password, string inFullName, string outFullName)
        {
            // Same as the overload below with no progress callback.
            DecryptFile(password, inFullName, outFullName, null);
        }

        /// <summary>
        /// Decrypts a file and saves the result in another file. You can use the same filepath
        /// for the input and output file if you want to overwrite the existing file.
        /// </summary>
        /// <param name="password">The password to decrypt the file with.</param>
        /// <param name="inFullName">The full name to the input file.</param>
        /// <param name="outFullName">The full name to the output file.</param>
        public static void DecryptFile(byte[] password, string inFullName, string outFullName, DecryptionProgress progress)
        {
            // The same path for input and output is written to a work file that replaces it at the end
            string workName = string.Equals(inFullName, outFullName, StringComparison.OrdinalIgnoreCase) ? outFullName + ".tmp" : outFullName;
            FileStream inputStream = FileSystemHelper.Open(inFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileStream outputStream = null;

            try
            {
                CryptoVersion cryptoVersion;
                // The check runs before the output is opened, so input that is not encrypted
                // throws without creating or truncating any output or work file.
                if (!IsEncryptedData(inputStream, out cryptoVersion))
                {
                    throw new ArgumentException("Data is not encrypted");
                }

                outputStream = FileSystemHelper.Open(workName, FileMode.Create, FileAccess.Write, FileShare.None);

                // Versions below Version4 go to DecryptData and Version4 or later to
                // DecryptDataBlockwise; both get the same progress callback.
                if (cryptoVersion < CryptoVersion.Version4)
                {
                    DecryptData(password, inputStream, outputStream, progress);
                }
                else
                {
                    DecryptDataBlockwise(password, inputStream, outputStream, progress);
                }
            }
            finally
            {
                inputStream.Close();
                if (outputStream != null)
                    outputStream.Close();

                inputStream.Dispose();
                if (outputStream != null)
                    outputStream.Dispose();
            }

            // Reached only after a successful decryption, so a failed one never replaces the input
            // file.
            if (workName != outFullName)
                FileSystemHelper.Move(workName, outFullName, true);
        }
    }
}
