/*
 * Computes an MD5 digest of a stream as 32 lower-case hex characters and compares such digests
 * without regard to letter case.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Welmelio.Common
{
    /// <summary>
    /// MD5 checksums of file contents, as lower-case hex (the form the server keeps).
    /// </summary>
    public static class Hash
    {
        public static string GetMD5Hash(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hash = new StringBuilder();
                // ComputeHash reads from the current position to the end, so a stream that was
                // already read must be rewound first; each of the 16 digest bytes becomes two hex
                // digits.
                foreach (byte b in md5.ComputeHash(stream))
                {
                    hash.Append(b.ToString("x2"));
                }
                return hash.ToString();
            }
        }

        public static bool VerifyHash(Stream stream, string hash)
        {
            return string.Equals(GetMD5Hash(stream), hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
