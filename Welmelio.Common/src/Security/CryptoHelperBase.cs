/*
 * Encrypts and decrypts streams with a password into a self-describing layout. The layout holds an
 * 8-byte version marker at offset 0, a 16-byte salt at 8, a 16-byte IV at 24, a 16-byte MD5 of the
 * plaintext at 40 and, for Version3 and Version4, an 8-byte plaintext length at 56. The AES
 * ciphertext follows, then a second copy of the marker as an 8-byte trailer. Encryption writes a
 * zero hash first and seeks back to offset 40 to fill it in, so the output stream must be
 * seekable, and input lengths are read up front, so the input must be seekable too.
 * IsEncryptedData tests the marker and trailer, DecryptData handles the streamed layouts, and the
 * Blockwise pair handles Version4's framed records.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Welmelio.Common.Security
{
	/// <summary>
	/// Base class for data encryption and decryption helpers.
	/// </summary>
	public abstract class CryptoHelperBase
	{
        /// <summary>
        /// Chunk size for the streamed layouts; decryption never asks for more than the bytes still
        /// owed, so the trailing padding is never copied out.
        /// </summary>
        private static readonly int BUFFER_SIZE = 4096;
        /// <summary>
        /// The largest plaintext chunk in one Version4 record, and the upper bound checked against
        /// every record size on decryption.
        /// </summary>
        private static readonly int BLOCK_SIZE = 32768;
		/// <summary>
		/// One shared generator supplies every salt and IV.
		/// </summary>
		private static RandomNumberGenerator rand = new RNGCryptoServiceProvider();

		internal static byte[] GenerateRandomBytes(int count)
		{
			byte[] randomBytes = new byte[count];
			rand.GetBytes(randomBytes);
			return randomBytes;
		}

		/// <summary>
		/// The key comes from PBKDF2 (Rfc2898DeriveBytes, 100 iterations) over the password and the
		/// per-stream salt, so the same password gives a different key for each stream. KeySize 256
		/// asks the generator for 32 bytes. Zero padding can leave trailing zero bytes after
		/// decryption, which is why every layout records the true plaintext length.
		/// </summary>
		private static SymmetricAlgorithm CreateRijndael(byte[] password, byte[] salt, byte[] IV)
		{
			#region Rijndael Settings
			
				//Keysize = 256 bits
				//Keysize = "Longest key size", that is higher value = harder to crack
				//Salt = Adds more bits to the key, makes it harder to crack
				//Key = A combination of the passworden and salt
				//Padding = Adds extra bits to the data
				//IV / Initialization vektor = Adds "salt" to the first block in the data stream.
			#endregion

            Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(password, salt, 100);
			SymmetricAlgorithm algorithm = Rijndael.Create();
			algorithm.KeySize = 256;
			algorithm.Key = keyGenerator.GetBytes(algorithm.KeySize/8);
            algorithm.Padding = PaddingMode.Zeros;
			algorithm.IV = IV;

			return algorithm;
		}

        ///<summary>
        /// Checks whether or not the given stream contains encrypted data
        ///</summary>
        public static bool IsEncryptedData(Stream inputStream)
        {
            CryptoVersion cryptoVersion;
            return IsEncryptedData(inputStream, out cryptoVersion);
        }

		/// <summary>
		/// Checks whether or not the given stream contains encrypted data
		/// </summary>
		protected static bool IsEncryptedData(Stream inputStream, out CryptoVersion cryptoVersion)
		{
			// Reads the first and last 8 bytes, so the stream must be seekable and at least 16
			// bytes long. The caller's position is restored before returning, so checking does not
			// consume input.
			ulong prefix = 0x0;
			ulong postfix = 0x0;
			cryptoVersion = CryptoVersion.NotEncrypted;

			if(inputStream.Length < 16)
				return false;

			long oldpos = inputStream.Position;
			byte[] buf = new byte[8];

			// Read in prefix from the start of the stream
			inputStream.Seek(0, SeekOrigin.Begin);
			inputStream.Read(buf, 0, buf.Length);
			prefix = BitConverter.ToUInt64(buf, 0);

			// Now the same for the postfix
			inputStream.Seek(-8, SeekOrigin.End);
			inputStream.Read(buf, 0, buf.Length);
			postfix = BitConverter.ToUInt64(buf, 0);

			inputStream.Seek(oldpos, SeekOrigin.Begin);

            if (prefix == (ulong)CryptoVersion.Version1 || prefix == (ulong)CryptoVersion.Version2 || prefix == (ulong)CryptoVersion.Version3 || prefix == (ulong)CryptoVersion.Version4)
			{
				cryptoVersion = (CryptoVersion)prefix;
				// A known marker alone is not enough; the trailer must repeat it, which rejects
				// output cut off before its final write.
				return prefix == postfix;
			}

			return false;
		}

		/// <summary>
		/// Encrypts data in a stream using the supplied password
		/// </summary>
		/// <remarks>This method will add metadata (used for checking during decryption) and a timecode of the current time for additional security</remarks>
		[System.Obsolete("Use EncryptData instead",true)]
		public static byte[] EncryptStream(byte[] password, Stream input, Stream output, bool compress)
		{
			return EncryptData(password, input, output, compress);
		}


		/// <summary>
		/// Decrypts data in a stream using the supplied password
		/// </summary>
		/// <remarks>This method will check the stream for metadata to more effectively check for errors during decryption</remarks>
		protected static void DecryptStream(byte[] password, Stream input, Stream output)
		{
			// Only the streamed layouts are handled here; Version4 data needs
			// DecryptDataBlockwise.
			if(!IsEncryptedData(input))
				throw new ArgumentException("Data is not encrypted");

			DecryptData(password, input, output);
		}

		public static byte[] EncryptData(byte[] password, Stream inputStream, Stream outputStream, bool compress)
		{
			// Compression gives Version3 unless the input is longer than UInt32.MaxValue. Without
			// compression the result is Version2; for example, compress false on a 10 MB input
			// gives Version2, and compress true gives Version3.
			CryptoVersion version = CryptoVersion.Version3;

			if (!compress || inputStream.Length > UInt32.MaxValue)
				version = CryptoVersion.Version2;

            byte[] prefix = BitConverter.GetBytes((ulong)version);
			byte[] IV = GenerateRandomBytes(16);
			byte[] salt = GenerateRandomBytes(16);
			byte[] hash = new byte[16];

			// These four writes fill offsets 0 to 55; the hash written here is all zeros and is
			// overwritten at offset 40 after encryption.
			outputStream.Write(prefix, 0, prefix.Length); // CryptoPrefixLength
			outputStream.Write(salt, 0, salt.Length); // CryptoSaltLength
            outputStream.Write(IV, 0, IV.Length); // CryptoIVLength
			outputStream.Write(hash, 0, hash.Length); // CryptoHashLength

			// Version3 stores the plaintext length in clear text at offset 56, because its body is
			// gzip data with no length of its own.
			if (version == CryptoVersion.Version3)
				outputStream.Write(BitConverter.GetBytes(inputStream.Length), 0, 8);

			SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

			HashAlgorithm hashAlgorithm = MD5.Create();
			CryptoStream hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);

			CryptoStream cryptoStream = new CryptoStream(outputStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

			// Create a compression stream if we're using version 3
			GZipStream compressStream = null;
			Stream compressOrCryptoStream = cryptoStream;

			if (version == CryptoVersion.Version3)
			{
                // leaveOpen is true, so closing the gzip stream later finishes the gzip data
                // without closing cryptoStream.
                compressStream = new GZipStream(cryptoStream, CompressionMode.Compress, true);
				compressOrCryptoStream = compressStream;
			}

            BinaryWriter backupWriter = new BinaryWriter(compressOrCryptoStream);

			// Write the length and prefix in the beginning of the data
			if (version != CryptoVersion.Version3)
			{
				// Version2 puts the length and the marker at the start of the plaintext that gets
				// encrypted; DecryptData compares this inner marker after decryption to detect a
				// wrong password.
				backupWriter.Write(inputStream.Length);
                backupWriter.Write(prefix);
                backupWriter.Flush();
			}

			byte[] buffer = new byte[BUFFER_SIZE];
			int read;

			while((read = inputStream.Read(buffer, 0, buffer.Length)) != 0)
			{
				// The MD5 covers only the caller's bytes, not the inner length and marker or any
				// compression, so it checks the recovered plaintext.
				hashStream.Write(buffer, 0, read);
				backupWriter.Write(buffer, 0, read);
			}

			hashStream.Flush();
			hashStream.Close();

			hash = hashAlgorithm.Hash;

			if (version == CryptoVersion.Version3)
			{
				// Make sure the backuppströmmen is flushed
				compressStream.Flush();
				compressStream.Close();
				compressStream.Dispose();
				// Write a small padding (otherwise we would lose the last bits of the above stream)
				cryptoStream.Write(buffer, 0, BUFFER_SIZE);
			}

			cryptoStream.Flush();
			// FlushFinalBlock writes the last padded AES block; cryptoStream is never closed,
			// because closing it would also close outputStream, which the seek and trailer writes
			// below still need.
			cryptoStream.FlushFinalBlock();

			outputStream.Flush();

			// Put the hash value in the beginning of the stream
            outputStream.Seek(40, SeekOrigin.Begin);
            outputStream.Write(hash, 0, hash.Length);
            outputStream.Seek(0, SeekOrigin.End);
            // Writing the trailer last means output cut off before this point fails the
            // IsEncryptedData check.
            outputStream.Write(prefix, 0, prefix.Length);
            outputStream.Flush();

			return hash;
		}

        // Used in versions 4 and higher
        protected static byte[] EncryptDataBlockwise(byte[] password, Stream inputStream, Stream outputStream)
        {
            // The layout always carries a hash and a clear-text length at offset 56, and the body
            // is a series of framed records instead of one stream.
            CryptoVersion version = CryptoVersion.Version4;

            byte[] prefix = BitConverter.GetBytes((ulong)version);
            byte[] IV = GenerateRandomBytes(16);
            byte[] salt = GenerateRandomBytes(16);
            byte[] hash = new byte[16];

            outputStream.Write(prefix, 0, prefix.Length); // CryptoPrefixLength
            outputStream.Write(salt, 0, salt.Length); // CryptoSaltLength
            outputStream.Write(IV, 0, IV.Length); // CryptoIVLength
            outputStream.Write(hash, 0, hash.Length); // CryptoHashLength

            outputStream.Write(BitConverter.GetBytes(inputStream.Length), 0, 8);

            SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

            HashAlgorithm hashAlgorithm = MD5.Create();
            CryptoStream hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);

            CryptoStream cryptoStream = new CryptoStream(outputStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

            byte[] buffer = new byte[BLOCK_SIZE];
            int read;

            while ((read = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
 				// Each chunk of up to 32768 bytes is gzipped separately into memory so its size
 				// can be compared before anything is written.
 				using (MemoryStream msCompressed = new MemoryStream())
                {
                    using (GZipStream gzipStream = new GZipStream(msCompressed, CompressionMode.Compress, true))
                    {
                        hashStream.Write(buffer, 0, read);
                        gzipStream.Write(buffer, 0, read);
                    }

                    // The using block has already closed the gzip stream, so msCompressed.Length
                    // includes the gzip footer. For example, 32768 text bytes that pack to 5000
                    // become a 10-byte header plus 5000 bytes, while random data that grows to
                    // about 32790 goes out raw with a 6-byte header.
                    if (msCompressed.Length < read)
                    {
                        // GetBuffer returns the internal array, which may be longer than the data,
                        // so only Length bytes of it are written.
                        byte[] bytes = msCompressed.GetBuffer();

                        // Write type
                        cryptoStream.Write(BitConverter.GetBytes((ushort)BlockType.ZipBlock), 0, 2);
                        // Block size that follows
                        cryptoStream.Write(BitConverter.GetBytes((int)msCompressed.Length), 0, 4);
                        // Real block size
                        cryptoStream.Write(BitConverter.GetBytes(read), 0, 4);
                        cryptoStream.Write(bytes, 0, (int)msCompressed.Length);
                    }
                    else
                    {
                        // Write type
                        cryptoStream.Write(BitConverter.GetBytes((ushort)BlockType.NormalBlock), 0, 2);
                        cryptoStream.Write(BitConverter.GetBytes(read), 0, 4);
                        cryptoStream.Write(buffer, 0, read);
                    }
                }
            }

            hashStream.Flush();
            hashStream.Close();

            // Only the plaintext is hashed, so the same digest can be checked after the records
            // are unpacked.
            hash = hashAlgorithm.Hash;

            cryptoStream.Flush();
            cryptoStream.FlushFinalBlock();

            outputStream.Flush();

            // Put the hash value in the beginning of the stream
            outputStream.Seek(40, SeekOrigin.Begin);
            outputStream.Write(hash, 0, hash.Length);
            outputStream.Seek(0, SeekOrigin.End);
            outputStream.Write(prefix, 0, prefix.Length);
            outputStream.Flush();

            return hash;
        }
		
		protected static void DecryptData(byte[] password, Stream inputStream, Stream outputStream)
		{
			DecryptData(password, inputStream, outputStream, null);
		}

		protected static void DecryptData(byte[] password, Stream inputStream, Stream outputStream, DecryptionProgress progress)
		{
			// The stream must be at the start of the data; the reads below consume the header
			// field by field in the order EncryptData wrote it.
			byte[] prefix = new byte[8];
			byte[] salt = new byte[16];
			byte[] IV = new byte[16];
			byte[] integrityHash = new byte[16];

			inputStream.Read(prefix, 0, prefix.Length);
			CryptoVersion version = (CryptoVersion)BitConverter.ToUInt64(prefix, 0);

			inputStream.Read(salt, 0, 16);
			inputStream.Read(IV, 0, 16); 


			HashAlgorithm hashAlgorithm = null;
			CryptoStream hashStream = null;

            // Only Version2 and Version3 read the 16-byte hash here; for Version1 the ciphertext
            // begins right after the IV.
            if (version == CryptoVersion.Version2 || version == CryptoVersion.Version3)
			{
				hashAlgorithm = MD5.Create();
				hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);
				inputStream.Read(integrityHash, 0, 16);
			}

			long inputLength = 0;

			if (version == CryptoVersion.Version3)
			{
				byte[] lengthBytes = new byte[8];
				inputStream.Read(lengthBytes, 0, lengthBytes.Length);
				inputLength = BitConverter.ToInt64(lengthBytes, 0);
			}

			SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

			CryptoStream cryptoStream = new CryptoStream(inputStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);

			GZipStream compressStream = null;
			Stream compressOrCryptoStream = cryptoStream;

            // For Version3, decompression is layered over decryption, so the loop below reads
            // plaintext directly.
            if (version == CryptoVersion.Version3)
            {
                if (inputLength > 51200 || inputLength < UInt32.MaxValue)
                {
                    compressStream = new GZipStream(cryptoStream, CompressionMode.Decompress, true);
                    compressOrCryptoStream = compressStream;
                }
            }

			// Version1 and Version2 hold the length and the marker as the first 16 decrypted
			// bytes; a marker that differs after decryption means a wrong password or damaged
			// data.
			if (version != CryptoVersion.Version3)			
			{
				BinaryReader backupReader = new BinaryReader(compressOrCryptoStream);
				inputLength = backupReader.ReadInt64();
				if((ulong)version != backupReader.ReadUInt64())
				{
                    if (hashStream != null)
                    {

                        // The hash stream is closed before the exception so it is not left open.
                        hashStream.Close();
                    }
					throw new IOException("Data corrupted!");
				}
			}


			byte[] buffer = new byte[BUFFER_SIZE];
			long totalRead = 0;
			long origLength = inputLength;
			int blockSize;
			int read;

			while(inputLength > 0)
			{
				// A read never asks for more than the bytes still owed; for example, a length of
				// 10000 gives reads of 4096, 4096 and 1808, leaving the zero padding and any
				// trailing bytes unread.
				if (inputLength > BUFFER_SIZE)
					blockSize = BUFFER_SIZE;
				else 
					blockSize = (int)inputLength;

				read = compressOrCryptoStream.Read(buffer, 0, blockSize);
				// Data that ends early stops the loop; the hash and size checks below report it
				if (read == 0)
					break;
				outputStream.Write(buffer, 0, read);

				if (version == CryptoVersion.Version2 || version == CryptoVersion.Version3)
                    hashStream.Write(buffer, 0, read);

				inputLength -= read;
				totalRead += read;

                // Progress is reported as a fraction between 0 and 1 of the stored length.
                if (progress != null)
                    progress.Invoke((float)totalRead / origLength);

			}

			outputStream.Flush();

            // The hash is checked before the size, so output that ends early in Version2 or
            // Version3 usually fails as a hash mismatch; Version1 gets only the size check.
            if (version == CryptoVersion.Version2 || version == CryptoVersion.Version3)
            {
                // Check for errors only on versions > 2, as those are the only ones using hash
                hashStream.Flush();
                hashStream.Close();

                for (int i = 0; i < integrityHash.Length; i++)
                {
                    if (integrityHash[i] != hashAlgorithm.Hash[i])
                        throw new IOException("Hash missmatch");
                }
            }

			// The bytes already written to outputStream stay there when these checks throw, so
			// callers must discard partial output on an exception.
			if(totalRead != origLength)
				throw new IOException("Data sizes don't match, " + totalRead.ToString() + " != " + origLength.ToString());

            // Make sure progress is completed
            if (progress != null)
                progress.Invoke((float)totalRead / origLength);
		}

        protected static void DecryptDataBlockwise(byte[] password, Stream inputStream, Stream outputStream)
        {
            DecryptDataBlockwise(password, inputStream, outputStream, null);
        }

        protected static void DecryptDataBlockwise(byte[] password, Stream inputStream, Stream outputStream, DecryptionProgress progress)
        {
            byte[] prefix = new byte[8];
            byte[] salt = new byte[16];
            byte[] IV = new byte[16];
            byte[] integrityHash = new byte[16];

            long inputLength = 0;

            // The version is not checked; the header is always read in the Version4 order, with a
            // hash at 40 and a length at 56.
            inputStream.Read(prefix, 0, prefix.Length);
            CryptoVersion version = (CryptoVersion)BitConverter.ToUInt64(prefix, 0);

            inputStream.Read(salt, 0, 16);
            inputStream.Read(IV, 0, 16);

            inputStream.Read(integrityHash, 0, integrityHash.Length);

            byte[] lengthBytes = new byte[8];
            inputStream.Read(lengthBytes, 0, lengthBytes.Length);
            inputLength = BitConverter.ToInt64(lengthBytes, 0);

            SymmetricAlgorithm algorithm = CreateRijndael(password, salt, IV);

            HashAlgorithm hashAlgorithm = MD5.Create();
            CryptoStream hashStream = new CryptoStream(Stream.Null, hashAlgorithm, CryptoStreamMode.Write);

            CryptoStream cryptoStream = new CryptoStream(inputStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);

            byte[] buffer = new byte[BLOCK_SIZE];
            byte[] blockType = new byte[2];
            long totalRead = 0;
            int blockSize = 0;
            int read = 0;
            long remaining = inputLength;

            while (remaining > 0)
            {
                // Each record starts with a 2-byte type and a 4-byte size, both inside the
                // ciphertext; ReadFully is needed because CryptoStream may return fewer bytes than
                // asked.
                ReadFully(cryptoStream, blockType, blockType.Length);

                BlockType type = (BlockType)BitConverter.ToUInt16(blockType, 0);

                ReadFully(cryptoStream, buffer, 4);
                blockSize = BitConverter.ToInt32(buffer, 0);

                // Sizes are checked before they are used, so damaged or wrongly decrypted data
                // cannot produce a negative count or overrun the 32768-byte buffer.
                if (blockSize < 0 || blockSize > BLOCK_SIZE)
                    throw new IOException("Data corrupted!");

                // A ZipBlock carries a third field, the unpacked size; any other type value is
                // read as a raw block of blockSize bytes.
                if (type == BlockType.ZipBlock)
                {
                    ReadFully(cryptoStream, buffer, 4);
                    int realSize = BitConverter.ToInt32(buffer, 0);

                    if (realSize < 0 || realSize > BLOCK_SIZE)
                        throw new IOException("Data corrupted!");

                    byte[] decompressBuf = new byte[blockSize + 4096];
                    ReadFully(cryptoStream, decompressBuf, blockSize);

                    using (MemoryStream ms = new MemoryStream(decompressBuf))
                    {
                        using (GZipStream gzipStream = new GZipStream(ms, CompressionMode.Decompress, true))
                        {
                            // Decompression fills buffer with at most realSize bytes, which the
                            // earlier check holds to 32768 or less.
                            read = ReadFully(gzipStream, buffer, realSize);
                            
                            hashStream.Write(buffer, 0, read);
                            outputStream.Write(buffer, 0, read);
                        }
                    }
                }
                else
                {
                    read = ReadFully(cryptoStream, buffer, blockSize);

                    hashStream.Write(buffer, 0, read);
                    outputStream.Write(buffer, 0, read);
                }

                // Data that ends early stops the loop; the hash and size checks below report it
                if (read == 0)
                    break;

                // The count follows the plaintext bytes produced, not the record sizes, so
                // compressed records count by their unpacked size.
                remaining -= read;
                totalRead += read;

                if (progress != null)
                    progress.Invoke((float)totalRead / inputLength);
            }

            outputStream.Flush();
        
            hashStream.Flush();
            hashStream.Close();

            // The digest must match the one stored at offset 40 for every byte; a wrong password
            // or a damaged record ends here or at the size check.
            for (int i = 0; i < integrityHash.Length; i++)
            {
                if (integrityHash[i] != hashAlgorithm.Hash[i])
                    throw new IOException("Hash missmatch");
            }

            if (totalRead != inputLength)
                throw new IOException("Data sizes don't match, " + totalRead.ToString() + " != " + inputLength.ToString());

            if (progress != null)
                progress.Invoke((float)totalRead / inputLength);
        }

        /// <summary>
        /// Reads count bytes, or fewer only where the stream ends; a single Read may return less.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0, read;
            // Loops until count bytes arrive or a Read returns 0; for example, with count 4, reads
            // of 3 and then 1 return 4, while an end after 3 returns 3.
            while (total < count && (read = stream.Read(buffer, total, count - total)) != 0)
                total += read;
            return total;
        }

		/// <summary>
		/// An utility class which cannot be constructed.
		/// </summary>
		protected CryptoHelperBase()
		{
		}


        /// <summary>
        /// The 8 bytes of each value, in BitConverter byte order, are written both as the leading
        /// marker and as the trailer. NotEncrypted is only the default value handed out by
        /// IsEncryptedData.
        /// </summary>
        protected enum CryptoVersion : ulong
        {
            NotEncrypted = 0x0,
            Version1 = 5507730181623997729ul,
            Version2 = 5507730181623997759ul,
            Version3 = 5507730181623997731ul,
            Version4 = 5507730181623997760ul
        }
        /// <summary>
        /// Used in version 4 and later, to make random access more feasible
        /// </summary>
        private enum BlockType : ushort
        {
            /// <summary>
            /// These values are the 2-byte tag written at the start of each Version4 record.
            /// </summary>
            NormalBlock = 0x4E42,
            ZipBlock = 0x5A42
        }
	}
}
