/*
 * Encrypts streams with a password into a self-describing container. The clear header holds an
 * eight-byte version marker, a 16-byte salt, a 16-byte IV and a 16-byte MD5 slot; some versions
 * add the eight-byte plain length. The Rijndael ciphertext follows, and the marker is repeated as
 * the last eight bytes. EncryptData writes Version2, which is uncompressed, or Version3, which is
 * gzipped. EncryptDataBlockwise writes Version4, where each 32768-byte chunk is gzipped only when
 * that makes it smaller. Both fill the hash slot afterwards by seeking back, so the output must be
 * seekable. IsEncryptedData recognises a container by its markers, and DecryptData and
 * DecryptDataBlockwise rebuild the plain data, checking MD5 and length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace Welmelio.Common.Security
{
    public abstract class CryptoHelperBase
    {
        /// <summary>
        /// Copy buffer size used by EncryptData and DecryptData.
        /// </summary>
        private static readonly int BUFFER_SIZE = 4096;
        /// <summary>
        /// Plain-data chunk size for the blockwise format. A chunk's length always fits the 4-byte
        /// length fields.
        /// </summary>
        private static readonly int BLOCK_SIZE = 32768;

        /// <summary>
        /// One shared generator supplies every salt and IV.
        /// </summary>
        private static RandomNumberGenerator rand = new RNGCryptoServiceProvider();

        /// <summary>
        /// Values of the eight-byte marker at both ends of a container. The value decides the
        /// header layout and whether a hash is checked.
        /// </summary>
        protected enum CryptoVersion : ulong
        {
            NotEncrypted = 0,
            Version1 = 0x4C6F636B42656521,
            Version2 = 0x4C6F636B42656521+30,
            Version3 = 0x4C6F636B42656521+2,
            Version4 = 0x4C6F636B42656521+31
        }

        /// <summary>
        /// Two-byte tag written before each chunk in the blockwise format.
        /// </summary>
        private enum BlockType : ushort
        {
            NormalBlock = 0x4E42,
            ZipBlock = 0x5A42
        }

        /// <summary>
        /// Fresh random bytes for each salt and IV, so encrypting the same data twice gives
        /// different output.
        /// </summary>
        internal static byte[] GenerateRandomBytes(int count)
        {
            byte[] buffer = new byte[count];
            rand.GetBytes(buffer);
            return buffer;
        }

        /// <summary>
        /// Derives the key from password and salt with PBKDF2 at 100 iterations, taking 32 bytes
        /// for the 256-bit key. Zero padding fills the last block with zeros, so decryption relies
        /// on the stored length to stop before them.
        /// </summary>
        private static SymmetricAlgorithm CreateRijndael(byte[] password, byte[] salt, byte[] IV)
        {
            Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(password, salt, 100);
            SymmetricAlgorithm algorithm = Rijndael.Create();
            algorithm.KeySize = 256;
            algorithm.Key = keyGenerator.GetBytes(algorithm.KeySize / 8);
            algorithm.Padding = PaddingMode.Zeros;
            algorithm.IV = IV;
            return algorithm;
        }

        public static Boolean IsEncryptedData(Stream inputStream)
        {
            CryptoVersion cryptoVersion;
            return IsEncryptedData(inputStream, out cryptoVersion);
        }

        /// <summary>
        /// The stream must be seekable. Returns true only when the first eight bytes are one of the
        /// four markers and the last eight bytes equal them. cryptoVersion is set whenever the
        /// start matches, even if the end does not.
        /// </summary>
        protected static Boolean IsEncryptedData(Stream inputStream, out CryptoVersion cryptoVersion)
        {
            UInt64 magic = 0;
            UInt64 magicAtEnd = 0;

            cryptoVersion = CryptoVersion.NotEncrypted;

            // A shorter stream cannot hold both markers.
            if (inputStream.Length < 16)
                return false;

            long originalPosition = inputStream.Position;

            byte[] buffer = new byte[8];
            inputStream.Seek(0, SeekOrigin.Begin);
            inputStream.Read(buffer, 0, buffer.Length);
            magic = BitConverter.ToUInt64(buffer, 0);

            inputStream.Seek(-8, SeekOrigin.End);
            inputStream.Read(buffer, 0, buffer.Length);
            magicAtEnd = BitConverter.ToUInt64(buffer, 0);

            // The caller's position is restored, so the check can run just before reading.
            inputStream.Seek(originalPosition, SeekOrigin.Begin);

            if (magic == (ulong)CryptoVersion.Version1 ||
                magic == (ulong)CryptoVersion.Version2 ||
                magic == (ulong)CryptoVersion.Version3 ||
                magic == (ulong)CryptoVersion.Version4)
            {
                cryptoVersion = (CryptoVersion)magic;
                return magic == magicAtEnd;
            }
            return false;
        }

        [Obsolete("Use EncryptData instead", true)]
        public static byte[] EncryptStream(byte[] password, Stream input, Stream output, Boolean compress)
        {
            return EncryptData(password, input, output, compress);
        }

        /// <summary>
        /// Checks the markers first, so unencrypted data throws ArgumentException instead of being
        /// decrypted. DecryptData then reads the header from the current position, so input must be
        /// at the start.
        /// </summary>
        protected static void DecryptStream(byte[] password, Stream input, Stream output)
        {
            if (!IsEncryptedData(input))
                throw new ArgumentException("Data is not encrypted");

            DecryptData(password, input, output);
        }

        public static byte[] EncryptData(byte[] password, Stream inputStream, Stream outputStream, Boolean compress)
        {
            // Version3 is chosen only when compression is requested and the input is at most
            // uint.MaxValue bytes; otherwise Version2.
            CryptoVersion cryptoVersion = CryptoVersion.Version3;

            if (!compress || inputStream.Length > uint.MaxValue)
                cryptoVersion = CryptoVersion.Version2;

            byte[] magic = BitConverter.GetBytes((ulong)cryptoVersion);
            byte[] salt = GenerateRandomBytes(16);
            byte[] IV = GenerateRandomBytes(16);
            byte[] hashBytes = new byte[16];

            // write unencrypted header
            outputStream.Write(magic, 0, magic.Length);
            outputStream.Write(salt, 0, salt.Length);
            outputStream.Write(IV, 0, IV.Length);
            // Zeros hold the place of the MD5, which is known only after all data is read. It is
            // written later at offset 40, which is 8 for the marker plus 16 for the salt plus 16
            // for the IV.
            outputStream.Write(hashBytes, 0, hashBytes.Length);

            // if we are in version 3 our data is compressed
            // so we need to write the unencrypted data size
            if (cryptoVersion == CryptoVersion.Version3)
                outputStream.Write(BitConverter.GetBytes(inputStream.Length), 0, 8);

            // prepare the encryption
            SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

            // create the hash
            HashAlgorithm hashAlgorithm = MD5.Create();
            // Hashing stream that discards its output; writing plain data through it feeds the
            // MD5.
            CryptoStream hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);

            // chain our encryption stream to our actual data stream
            CryptoStream encryptedStream = new CryptoStream(outputStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

            // and chain a compression stream if necessary
            GZipStream gzipStream = null;
            Stream cryptStream = encryptedStream;
            if (cryptoVersion == CryptoVersion.Version3)
            {
                // leaveOpen keeps encryptedStream usable after the gzip stream is closed, which is
                // needed to write its final block afterwards.
                gzipStream = new GZipStream(encryptedStream, CompressionMode.Compress, true);
                cryptStream = gzipStream;
            }

            BinaryWriter writer = new BinaryWriter(cryptStream);

            // only unencrypted below version 3
            if (cryptoVersion != CryptoVersion.Version3)
            {
                // write our little file header
                writer.Write(inputStream.Length);
                // For Version2 the encrypted payload starts with the 8-byte length and a second
                // copy of the marker. DecryptData checks that copy after decryption to detect a
                // wrong password or damaged data.
                writer.Write(magic);
                writer.Flush();
            }

            // and now write the data, also hash it
            byte[] buffer = new byte[BUFFER_SIZE];
            while (true)
            {
                // The hash and the ciphertext see the same plain bytes. The length and marker
                // written above are not hashed.
                int bytesRead = inputStream.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                    break;

                hashStream.Write(buffer, 0, bytesRead);
                writer.Write(buffer, 0, bytesRead);
            }

            // flush remaining
            hashStream.Flush();
            // Closing completes the MD5, so hashAlgorithm.Hash can be read.
            hashStream.Close();

            // and write the hash
            hashBytes = hashAlgorithm.Hash;

            if (cryptoVersion == CryptoVersion.Version3)
            {
                // if we are in compress mode, safeguard end
                gzipStream.Flush();
                gzipStream.Close();
                gzipStream.Dispose();
                encryptedStream.Write(buffer, 0, BUFFER_SIZE);
            }

            // flush remaining blocks
            encryptedStream.Flush();
            // FlushFinalBlock pads and writes the last cipher block. Without it, the tail of the
            // data would be missing.
            encryptedStream.FlushFinalBlock();
            outputStream.Flush();

            // Seeks back to the hash slot at offset 40. The returned hash is the MD5 of the plain
            // input.
            outputStream.Seek(40, SeekOrigin.Begin);
            outputStream.Write(hashBytes, 0, hashBytes.Length);

            // The trailing marker is appended last, so output that stopped early fails the end
            // check in IsEncryptedData.
            outputStream.Seek(0, SeekOrigin.End);
            outputStream.Write(magic, 0, magic.Length);
            outputStream.Flush();

            return hashBytes;
        }



        /// <summary>
        /// Writes Version4: a clear header in which the length is always present, then inside the
        /// ciphertext a series of tagged chunks, each made from up to 32768 plain bytes.
        /// </summary>
        protected static byte[] EncryptDataBlockwise(byte[] password, Stream inputStream, Stream outputStream)
        {
            byte[] magic = BitConverter.GetBytes((ulong)CryptoVersion.Version4);
            byte[] salt = GenerateRandomBytes(16);
            byte[] IV = GenerateRandomBytes(16);
            byte[] hashBytes = new byte[16];

            // write unencrypted header
            outputStream.Write(magic, 0, magic.Length);
            outputStream.Write(salt, 0, salt.Length);
            outputStream.Write(IV, 0, IV.Length);
            outputStream.Write(hashBytes, 0, hashBytes.Length);

            // write unencrypted data size
            // we did this also for compressed data, but in this case we have little blocks
            outputStream.Write(BitConverter.GetBytes(inputStream.Length), 0, 8);

            // prepare the encryption
            SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

            // create the hash
            HashAlgorithm hashAlgorithm = MD5.Create();
            CryptoStream hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);

            // chain our encryption stream to our actual data stream
            CryptoStream encryptedStream = new CryptoStream(outputStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

            // and now write the data, also hash and compress it
            byte[] origData = new byte[BLOCK_SIZE];

            int origBytesRead = 0;

            // Each chunk is compressed on its own in memory. For example, 32768 bytes that gzip to
            // 9000 are written as the ZipBlock tag, 9000, 32768 and the 9000 bytes. Data that
            // gzips to 32768 bytes or more is written as the NormalBlock tag, the length and the
            // raw bytes.
            while ((origBytesRead = inputStream.Read(origData, 0, origData.Length)) != 0)
            {
                using (MemoryStream compressedMemoryStream = new MemoryStream())
                {
                    // Leaving the using block closes the gzip stream, which completes the
                    // compressed data before its length is compared. leaveOpen keeps the memory
                    // stream readable.
                    using (GZipStream gzipStream = new GZipStream(compressedMemoryStream, CompressionMode.Compress, true))
                    {
                        hashStream.Write(origData, 0, origBytesRead);
                        gzipStream.Write(origData, 0, origBytesRead);
                    }

                    if (compressedMemoryStream.Length < origBytesRead)
                    {
                        // GetBuffer can be longer than the data, so only Length bytes are written.
                        byte[] compressedData = compressedMemoryStream.GetBuffer();

                        encryptedStream.Write(BitConverter.GetBytes((ushort)BlockType.ZipBlock), 0, 2);
                        encryptedStream.Write(BitConverter.GetBytes((int)compressedMemoryStream.Length), 0, 4);
                        encryptedStream.Write(BitConverter.GetBytes(origBytesRead), 0, 4);

                        encryptedStream.Write(compressedData, 0, (int)compressedMemoryStream.Length);
                    }
                    else
                    {
                        // no improvement, write unziped
                        encryptedStream.Write(BitConverter.GetBytes((ushort)BlockType.NormalBlock), 0, 2);
                        encryptedStream.Write(BitConverter.GetBytes(origBytesRead), 0, 4);
                        encryptedStream.Write(origData, 0, origBytesRead);
                    }
                }
            }

            // flush remaining
            hashStream.Flush();
            hashStream.Close();

            // and write the hash
            hashBytes = hashAlgorithm.Hash;

            // flush remaining blocks
            encryptedStream.Flush();
            encryptedStream.FlushFinalBlock();
            outputStream.Flush();


            // Same hash back-patch at offset 40 and trailing marker as in EncryptData.
            outputStream.Seek(40, SeekOrigin.Begin);
            outputStream.Write(hashBytes, 0, hashBytes.Length);

            outputStream.Seek(0, SeekOrigin.End);
            outputStream.Write(magic, 0, magic.Length);
            outputStream.Flush();


            return hashBytes;
        }

        protected static void DecryptData(byte[] password, Stream inputStream, Stream outputStream)
        {
            DecryptData(password, inputStream, outputStream, null);
        }

        /// <summary>
        /// Reads the header from the current position. Version2 and Version3 read the stored MD5
        /// and check it at the end. Any other marker reads no hash slot, so its ciphertext starts
        /// right after the IV.
        /// </summary>
        protected static void DecryptData(byte[] password, Stream inputStream, Stream outputStream, DecryptionProgress progress)
        {
            byte[] magic = new byte[8];
            byte[] salt = new byte[16];
            byte[] IV = new byte[16];
            byte[] checksum = new byte[16];

            inputStream.Read(magic, 0, magic.Length);
            // Any eight bytes are cast. A value that is neither Version2 nor Version3 follows the
            // Version1 path below.
            CryptoVersion fileVersion = (CryptoVersion)BitConverter.ToUInt64(magic, 0);

            inputStream.Read(salt, 0, 16);
            inputStream.Read(IV, 0, 16);

            HashAlgorithm hashAlgorithm = null;
            CryptoStream checksumStream = null;

            if (fileVersion == CryptoVersion.Version2 ||
                fileVersion == CryptoVersion.Version3)
            {
                // create the hash
                hashAlgorithm = MD5.Create();
                checksumStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);

                inputStream.Read(checksum, 0, 16);
            }

            // in version 3 the size of the unencrypted data is appended to IV and Salt
            long decryptedDataSize = 0;

            if (fileVersion == CryptoVersion.Version3)
            {
                byte[] dataSize = new byte[8];
                inputStream.Read(dataSize, 0, dataSize.Length);

                // Version3 stores the length in clear because its compressed payload has no inner
                // header.
                decryptedDataSize = BitConverter.ToInt64(dataSize, 0);
            }

            // chain our stream
            SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);
            CryptoStream cryptoStream = new CryptoStream(inputStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            Stream inputPipe = cryptoStream;

            if (fileVersion == CryptoVersion.Version3)
            {
                if (decryptedDataSize > 50 * 1024 || decryptedDataSize < uint.MaxValue)
                    inputPipe = new GZipStream(cryptoStream, CompressionMode.Decompress, true);
            }

            if (fileVersion != CryptoVersion.Version3)
            {
                BinaryReader reader = new BinaryReader(inputPipe);

                // The inner length and marker come from the decrypted stream. A decrypted marker
                // that differs from the header's, as with a wrong password or damaged data, raises
                // IOException.
                decryptedDataSize = reader.ReadInt64();

                if ((UInt64)fileVersion != reader.ReadUInt64())
                {
                    if (checksumStream != null)
                        checksumStream.Close();

                    throw new IOException("Data corrupted!");
                }
            }

            // read it, decrypt it and write it
            byte[] buffer = new byte[BUFFER_SIZE];
            long counter = 0;
            long remaining = decryptedDataSize;

            while (remaining > 0)
            {
                int bytesToRead = 0;

                // Reads at most what is still owed, so padding after the last plain byte is never
                // copied. For example, 10000 bytes are read as 4096, 4096 and 1808.
                if (remaining > BUFFER_SIZE)
                    bytesToRead = BUFFER_SIZE;
                else
                    bytesToRead = (int)remaining;

                int bytesRead = inputPipe.Read(buffer, 0, bytesToRead);

                // data that ends early stops the loop, the checks below report it
                if (bytesRead == 0)
                    break;

                outputStream.Write(buffer, 0, bytesRead);

                if (fileVersion == CryptoVersion.Version2 ||
                    fileVersion == CryptoVersion.Version3)
                {
                    checksumStream.Write(buffer, 0, bytesRead);
                }

                remaining -= bytesRead;
                counter += bytesRead;

                // progress receives the fraction done, from 0 to 1. With decryptedDataSize 0 the
                // loop does not run.
                if (progress != null)
                    progress((float)counter / decryptedDataSize);
            }

            outputStream.Flush();

            if (fileVersion == CryptoVersion.Version2 ||
                fileVersion == CryptoVersion.Version3)
            {
                checksumStream.Flush();
                checksumStream.Close();

                // The stored MD5 must equal the MD5 of the bytes written, byte by byte. The output
                // is already written by then, so on a mismatch it still holds the data when the
                // exception is thrown.
                for (int i = 0; i < checksum.Length; i++)
                {
                    if (checksum[i] != hashAlgorithm.Hash[i])
                        throw new IOException("Hash missmatch");
                }
            }

            // A payload that ended early stopped the loop above and is reported here.
            if (counter != decryptedDataSize)
                throw new IOException("Data sizes don't match, " + counter + " != " + decryptedDataSize);

            if (progress != null)
                progress((float)counter / decryptedDataSize);
        }

        protected static void DecryptDataBlockwise(byte[] password, Stream inputStream, Stream outputStream)
        {
            DecryptDataBlockwise(password, inputStream, outputStream, null);
        }

        /// <summary>
        /// Reads the Version4 header, which always holds hash and length, without checking the
        /// marker value. It then decodes tagged chunks until the stored length is reached.
        /// </summary>
        protected static void DecryptDataBlockwise(byte[] password, Stream inputStream, Stream outputStream, DecryptionProgress progress)
        {
            byte[] magic = new byte[8];
            byte[] salt = new byte[16];
            byte[] IV = new byte[16];
            byte[] checksum = new byte[16];

            long decryptedDataSize = 0;

            inputStream.Read(magic, 0, magic.Length);
            UInt64 fileVersion = BitConverter.ToUInt64(magic, 0);

            inputStream.Read(salt, 0, 16);
            inputStream.Read(IV, 0, 16);
            inputStream.Read(checksum, 0, checksum.Length);

            byte[] dataSize = new byte[8];
            inputStream.Read(dataSize, 0, dataSize.Length);
            decryptedDataSize = BitConverter.ToInt64(dataSize, 0);

            // chain our stream
            SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

            // create the hash
            HashAlgorithm hashAlgorithm = MD5.Create();
            CryptoStream checksumStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);


            CryptoStream cryptoStream = new CryptoStream(inputStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);

            // read it, decrypt it and write it
            byte[] buffer = new byte[BLOCK_SIZE];
            byte[] bytes = new byte[2];

            int blockSize = 0;
            int bytesRead = 0;

            long bytesToRead = decryptedDataSize;
            long counter = 0;

            while (bytesToRead > 0)
            {
                // Every field is read with ReadFully, since a single Read on a CryptoStream can
                // return fewer bytes than asked.
                ReadFully(cryptoStream, bytes, bytes.Length);
                BlockType blockType = (BlockType)BitConverter.ToUInt16(bytes, 0);

                ReadFully(cryptoStream, buffer, 4);
                // For a ZipBlock this is the compressed size, and for a NormalBlock the plain
                // size, in the order EncryptDataBlockwise wrote them.
                blockSize = BitConverter.ToInt32(buffer, 0);

                if (blockType == BlockType.ZipBlock)
                {
                    ReadFully(cryptoStream, buffer, 4);
                    int origDataLenght = BitConverter.ToInt32(buffer, 0);

                    byte[] compressedData = new byte[blockSize + 4096];
                    ReadFully(cryptoStream, compressedData, blockSize);

                    using (MemoryStream compressedMemoryStream = new MemoryStream(compressedData))
                    {
                        using (GZipStream gzipStream = new GZipStream(compressedMemoryStream, CompressionMode.Decompress, true))
                        {
                            // origDataLenght bytes are decompressed into buffer. buffer holds
                            // BLOCK_SIZE bytes, the same chunk size the encoder used.
                            bytesRead = ReadFully(gzipStream, buffer, origDataLenght);

                            checksumStream.Write(buffer, 0, bytesRead);
                            outputStream.Write(buffer, 0, bytesRead);
                        }
                    }

                }
                else
                {
                    // Any tag other than ZipBlock is read as raw bytes of length blockSize.
                    bytesRead = ReadFully(cryptoStream, buffer, blockSize);
                    checksumStream.Write(buffer, 0, bytesRead);
                    outputStream.Write(buffer, 0, bytesRead);
                }

                // data that ends early stops the loop, the checks below report it
                if (bytesRead == 0)
                    break;

                bytesToRead -= bytesRead;
                counter += bytesRead;

                if (progress != null)
                    progress((float)counter / decryptedDataSize);
            }

            outputStream.Flush();

            checksumStream.Flush();
            checksumStream.Close();

            // The MD5 check and the length check below work as in DecryptData.
            for (int i = 0; i < checksum.Length; i++)
            {
                if (checksum[i] != hashAlgorithm.Hash[i])
                    throw new IOException("Hash missmatch");
            }

            if (counter != decryptedDataSize)
                throw new IOException("Data sizes don't match, " + counter + " != " + decryptedDataSize);

            if (progress != null)
                progress((float)counter / decryptedDataSize);

        }

        // reads count bytes, or fewer only where the stream ends, as one Read may return less
        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0, read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) != 0)
                total += read;
            return total;
        }

    }
}
