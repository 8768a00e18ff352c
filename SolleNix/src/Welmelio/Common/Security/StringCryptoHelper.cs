/*
 * Converts strings to and from Base64, and to and from password-encrypted Base64 text through the
 * inherited stream routines. It also turns a PEM-style X.509 certificate into an RSA provider that
 * holds only its public modulus and exponent. EncryptString passes UTF-8 bytes to EncryptData
 * without compression, so its output always has the Version2 layout. DecryptString checks the
 * marker bytes with IsEncryptedData before passing the decoded bytes to DecryptData. The
 * certificate routine walks the DER bytes of the key by hand and returns null, rather than
 * throwing, on any layout it does not expect.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Welmelio.Common.Security
{
    public class StringCryptoHelper : CryptoHelperBase
    {
        public static RSACryptoServiceProvider DecodeX509PublicKey(string certificate)
        {
            StringBuilder cert = new StringBuilder(certificate);
            cert = cert.Replace("-----BEGIN CERTIFICATE-----", "");
            cert = cert.Replace("-----END CERTIFICATE-----", "");

            // Only the header and footer lines are removed before the Base64 decode, and this runs
            // outside the try, so a malformed certificate throws here instead of returning null.
            X509Certificate x509 = new X509Certificate(Convert.FromBase64String(cert.ToString().Trim()));
            byte[] PublicKeyInfo = x509.GetPublicKey();

            byte[] Modulus, Exponent;

            // here we extract the modulus (N) and the exponent (for RSA we only need those 2 parts) from the x509 key
            BinaryReader br = new BinaryReader(new MemoryStream(PublicKeyInfo));
            ushort twobytes = 0;
            try
            {
                twobytes = br.ReadUInt16();
                if (twobytes == 0x8130)		// data read as little endian order (actual data order for Sequence is 30 81)
                    br.ReadByte();	// advance 1 byte
                else if (twobytes == 0x8230)
                    br.ReadInt16();	// advance 2 bytes
                else
                    return null;

                twobytes = br.ReadUInt16();
                byte lowbyte = 0x00;
                byte highbyte = 0x00;

                if (twobytes == 0x8102)		// data read as little endian order (actual data order for Integer is 02 81)
                    lowbyte = br.ReadByte();	// read next bytes which is bytes in modulus
                else if (twobytes == 0x8202) {
                    highbyte = br.ReadByte();
                    lowbyte = br.ReadByte();
                }
                else
                    return null;
                // The length bytes are combined in little-endian order; for example, 02 82 01 01
                // sets highbyte 0x01 and lowbyte 0x01, giving 257, and the short form 02 81 80
                // gives 128.
                int modulusSize = BitConverter.ToInt32(new byte[] { lowbyte, highbyte, 0x00, 0x00 }, 0);

                // for some reason bit gets set (probably sign bit) so we shift it away
                if (br.PeekChar() == 0x00) {
                    br.ReadByte();    //skip this null byte
                    modulusSize--;
                }
                
                // Once the leading zero is skipped, Modulus holds only the unsigned big-endian
                // bytes that RSAParameters takes; a stated length of 257 with a leading zero
                // becomes 256 bytes.
                Modulus = br.ReadBytes(modulusSize);

                if (br.ReadByte() != 0x02)			// expect integer
                    return null;
                int exponentSize = br.ReadByte();	// should only need one byte for actual exponent data (for all useful values)
                Exponent = br.ReadBytes(exponentSize);
                
                // Any byte left after the exponent means the key is not a bare sequence of two
                // integers, so it is rejected.
                if (br.PeekChar() != -1)
                    return null;

                RSACryptoServiceProvider RSAKey = new RSACryptoServiceProvider();
                RSAParameters RSAKeyInfo = new RSAParameters();
             
                RSAKeyInfo.Modulus = Modulus;
                RSAKeyInfo.Exponent = Exponent;
                RSAKey.ImportParameters(RSAKeyInfo);

                return RSAKey;
            }
            catch (Exception)
            {
                // A read past the end or a failed import also yields null, so callers must check
                // the result for null.
                return null;
            }
            finally
            {
                br.Close();
            }
        }

        public static string EncodeString(string value)
        {
            // Only the empty string is special-cased; null reaches Encoding.UTF8.GetBytes, which
            // throws ArgumentNullException.
            if (value == string.Empty)
                return string.Empty;

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string DecodeString(string value)
        {
            if (value == string.Empty)
                return string.Empty;

            // Text that is not valid Base64 makes Convert.FromBase64String throw FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        public static string EncryptString(byte[] password, string input)
        {
            MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(input));
            MemoryStream outputStream = new MemoryStream();
            // Because compress is false, the length and marker go inside the ciphertext and the
            // MD5 of the text goes in the header.
            StringCryptoHelper.EncryptData(password, inputStream, outputStream, false);

            inputStream.Close();
            outputStream.Close();

            // MemoryStream.ToArray still returns the written bytes after Close, so reading the
            // result here is valid.
            String retValue = Convert.ToBase64String(outputStream.ToArray());
            inputStream.Dispose();
            outputStream.Dispose();

            return retValue;
        }

        public static string DecryptString(byte[] password, string input)
        {
            MemoryStream inputStream = new MemoryStream(Convert.FromBase64String(input));
            // A new MemoryStream starts at position 0 and IsEncryptedData restores that position,
            // so DecryptData reads the header from the start.
            if (!StringCryptoHelper.IsEncryptedData(inputStream))
            {
                inputStream.Close();
                inputStream.Dispose();
                throw new ArgumentException("Data is not encrypted");
            }

            MemoryStream outputStream = new MemoryStream();
            // A wrong password or damaged data shows up as an IOException thrown from DecryptData,
            // not as a return value.
            StringCryptoHelper.DecryptData(password, inputStream, outputStream);

            inputStream.Close();
            outputStream.Close();

            String retValue = Encoding.UTF8.GetString(outputStream.ToArray());
            inputStream.Dispose();
            outputStream.Dispose();

            return retValue;
        }

    }
}
