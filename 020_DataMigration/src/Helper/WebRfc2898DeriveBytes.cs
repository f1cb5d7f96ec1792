using System.Security.Cryptography;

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
    }
}
