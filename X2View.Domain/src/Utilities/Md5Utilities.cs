/*
 * ComputeMd5 hashes a text with a fresh MD5 instance. VerifyMd5Hash hashes with the caller's
 * instance and compares the result to a stored hash. Both go through GetMd5Hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace X2View.Domain.Utilities
{
    /// <summary>
    /// MD5 checksum of a session file's content: UTF-8 bytes, written as lowercase hex.
    /// </summary>
    internal static class Md5Utilities
    {
        internal static string ComputeMd5(string input)
        {
            using (var md5 = MD5.Create())
            {
                return GetMd5Hash(md5, input);
            }
        }

        internal static bool VerifyMd5Hash(MD5 md5, string input, string hash)
        {
            // Ignoring case lets a hash stored in uppercase hex still match.
            return StringComparer.OrdinalIgnoreCase.Compare(GetMd5Hash(md5, input), hash) == 0;
        }

        private static string GetMd5Hash(MD5 md5, string input)
        {
            var builder = new StringBuilder();
            foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(input)))
            {
                // The x2 format pads each byte to two digits, so a 16-byte MD5 always gives 32
                // characters.
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
