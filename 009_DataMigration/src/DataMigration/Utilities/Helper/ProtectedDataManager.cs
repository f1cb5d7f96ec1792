using System.Security.Cryptography;
using System.Text;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// Text kept protected for the current user (DPAPI), such as the backup session key stored
    /// through RegisterHelper.
    /// </summary>
    public static class ProtectedDataManager
    {
        public static byte[] Protect(string text)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// The text, or an empty string when the data cannot be unprotected.
        /// </summary>
        public static string Unprotect(byte[] data)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
