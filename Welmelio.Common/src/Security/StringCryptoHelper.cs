using System;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Welmelio.Common.Security
{
	public class StringCryptoHelper : CryptoHelperBase
	{
		public StringCryptoHelper()
		{
		}

		/// <summary>
		/// Créés une nouvelle clé d'encryptage RSA à partir d'un clé publique au format X509
		/// </summary>
		/// <param name="certificate">Certificat publique au format X509 (PEM)</param>
		/// <returns>Fournisseur RSA avec la clé publique chargée</returns>
		public static RSACryptoServiceProvider DecodeX509PublicKey(string certificate)
		{
			StringBuilder strb = new StringBuilder(certificate);
			strb.Replace(@"-----BEGIN CERTIFICATE-----", "");
			strb.Replace(@"-----END CERTIFICATE-----", "");

			string trimmedCert = strb.ToString().Trim();
			X509Certificate x509 = new X509Certificate(Convert.FromBase64String(trimmedCert));

			byte[] modulus;
			byte[] exponent;

			byte[] X509Key = x509.GetPublicKey();


			MemoryStream MemStream = new MemoryStream(X509Key);
			BinaryReader BinReader = new BinaryReader(MemStream);

			ushort twobytes = 0;

			try
			{
				twobytes = BinReader.ReadUInt16();

				if (twobytes == 0x8130)
					BinReader.ReadByte();
				else if (twobytes == 0x8230)
					BinReader.ReadInt16();
				else
					return null;

				twobytes = BinReader.ReadUInt16();
				byte lowByte = 0x00;
				byte highByte = 0x00;

				if (twobytes == 0x8102)
					lowByte = BinReader.ReadByte();
				else if (twobytes == 0x8202)
				{
					highByte = BinReader.ReadByte();
					lowByte = BinReader.ReadByte();
				}
				else
					return null;

				byte[] modint = { lowByte, highByte, 0x00, 0x00 };
				int modsize = BitConverter.ToInt32(modint, 0);

				int firstbyte = BinReader.PeekChar();

				if (firstbyte == 0x00)
				{	//if first byte (highest order) of modulus is zero, don't include it
					BinReader.ReadByte();	//skip this null byte
					modsize -= 1;	//reduce modulus buffer size by 1
				}

				modulus = BinReader.ReadBytes(modsize);	//read the modulus bytes

				if (BinReader.ReadByte() != 0x02)			//expect an Integer for the exponent data
					return null;

				int expbytes = BinReader.ReadByte();		// should only need one byte for actual exponent data (for all useful values)
				exponent = BinReader.ReadBytes(expbytes);

				if (BinReader.PeekChar() != -1)
					return null;

				RSACryptoServiceProvider crypto = new RSACryptoServiceProvider();
				RSAParameters rsaParams = new RSAParameters() { Modulus = modulus, Exponent = exponent };
				crypto.ImportParameters(rsaParams);
				return crypto;
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				BinReader.Close();
			}
		}

		/// <summary>
		/// Base64encodes the string in UTF8
		/// </summary>
		public static string EncodeString(string value)
		{
			if (value == string.Empty)
				return string.Empty;



			return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
		}

		/// <summary>
		/// Decodes a Base64 encoded UTF8 string
		/// </summary>
		public static string DecodeString(string value)
		{
			if (value == string.Empty)
				return string.Empty;


            return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(value));
		}

		// Write memory streams

		/// <summary>
		/// Encrypts a string and returns an encoded string
		/// </summary>
		public static string EncryptString(byte[] password, string input)
		{
			MemoryStream msIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(input));
			MemoryStream msOut = new MemoryStream();

			EncryptData(password, msIn, msOut, false);

			msIn.Close();
			msOut.Close();

			string retVal = Convert.ToBase64String(msOut.ToArray());

			msIn.Dispose();
			msOut.Dispose();

			return retVal;
		}

		/// <summary>
		/// Decrypts an encoded string and returns the decrypted string
		/// </summary>
		public static string DecryptString(byte[] password, string input)
		{
			MemoryStream msIn = new MemoryStream(Convert.FromBase64String(input));

			if(!IsEncryptedData(msIn))
			{
				msIn.Close();
				msIn.Dispose();
				throw new ArgumentException("Data is not encrypted");
			}

			MemoryStream msOut = new MemoryStream();

			DecryptData(password, msIn, msOut);

			msIn.Close();
			msOut.Close();

			string retVal = Encoding.UTF8.GetString(msOut.ToArray());

			msIn.Dispose();
			msOut.Dispose();

			return retVal;
		}
	}
}
