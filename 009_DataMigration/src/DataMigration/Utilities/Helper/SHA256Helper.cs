/*
 * Hashes text as UTF-8, or raw bytes, with SHA-256 and writes the 32-byte digest as 64 hexadecimal
 * characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// SHA-256 as hexadecimal text, in the two forms MD5Helper gives for MD5.
    /// </summary>
    public static class SHA256Helper
    {
        /// <summary>
        /// Lowercase: a digest byte 0x0A becomes "0a".
        /// </summary>
        public static string GetSHA256Hash(string input)
        {
            return ToHex(Encoding.UTF8.GetBytes(input), "x2");
        }

        /// <summary>
        /// Uppercase: the same byte becomes "0A".
        /// </summary>
        public static string GetSHA256HexString(byte[] input)
        {
            return ToHex(input, "X2");
        }

        private static string ToHex(byte[] input, string format)
        {
            // A new hasher for each call, so no hashing state is shared between callers.
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(input))
                {
                    sb.Append(b.ToString(format));
                }
                return sb.ToString();
            }
        }
    }
}
