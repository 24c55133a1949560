using System;
using System.Security.Cryptography;
using System.Text;

namespace LorveNo.Infrastructure.Security
{
    /// <summary>
    /// Password hashes and reset tokens.
    /// </summary>
    public static class HashUtil
    {
        /// <summary>
        /// Unsalted SHA-1 of the UTF-8 text, as 40 lower-case hex digits.
        /// </summary>
        public static string ComputeSHA1(string text)
        {
            return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// length random bytes as lower-case hex (2 * length characters), safe in a URL.
        /// </summary>
        public static string GenerateToken(int length)
        {
            return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(length));
        }
    }
}
