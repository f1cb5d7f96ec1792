using System;
using System.Security.Cryptography;
using System.Text;

namespace DataMigration.Helper
{
    /// <summary>
    /// PBKDF2 key derivation for the USB backup password (HMAC-SHA1, the .NET Rfc2898DeriveBytes
    /// algorithm). The service does not derive keys itself: it takes the base64 key that the client
    /// sends with its salt (EncryptKeyInfo, Data_USBEncryptKeyAndSalt) and keys the USB task
    /// database with it, so backup and restore only have to derive alike from the password and the
    /// salt stored in the backup folder's config.json.
    /// </summary>
    public class WebRfc2898DeriveBytes : Rfc2898DeriveBytes
    {
        public WebRfc2898DeriveBytes(byte[] password, byte[] salt, int iterations)
            : base(password, salt, iterations)
        {
        }

        /// <summary>The backup's key for a password and salt, as the backup makes it and the restore rebuilds it.</summary>
        public static string DeriveKey(string password, byte[] salt)
        {
            // 2 << 16 = 131072 PBKDF2 iterations.
            int iterations = 2 << 16;
            // The password is hashed as UTF-8 bytes. 32 bytes are taken as the key.
            byte[] bKey = new WebRfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations).GetBytes(32);
            // Base64 of 32 bytes is 44 characters.
            return Convert.ToBase64String(bKey);
        }
    }
}
