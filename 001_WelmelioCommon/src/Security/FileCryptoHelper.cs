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
            FileStream inputStream = FileSystemHelper.Open(inFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileStream outputStream = FileSystemHelper.Open(outFullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);

            byte[] integrityHash;

            if (compress && inputStream.Length <= UInt32.MaxValue)
            {
                integrityHash = EncryptDataBlockwise(password, inputStream, outputStream);
            }
            else
            {
                integrityHash = EncryptData(password, inputStream, outputStream, false);
            }
            
            inputStream.Close();
            outputStream.Close();

            inputStream.Dispose();
            outputStream.Dispose();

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
            FileStream inputStream = FileSystemHelper.Open(inFullName, FileMode.Open, FileAccess.Read, FileShare.Read);

            CryptoVersion cryptoVersion;
            if (!IsEncryptedData(inputStream, out cryptoVersion))
            {
                inputStream.Close();
                inputStream.Dispose();
                throw new ArgumentException("Data is not encrypted");
            }

            FileStream outputStream = FileSystemHelper.Open(outFullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);

            if (cryptoVersion < CryptoVersion.Version4)
            {
                DecryptData(password, inputStream, outputStream, progress);
            }
            else
            {
                DecryptDataBlockwise(password, inputStream, outputStream, progress);
            }

            inputStream.Close();
            outputStream.Close();

            inputStream.Dispose();
            outputStream.Dispose();

        }
    }
}
