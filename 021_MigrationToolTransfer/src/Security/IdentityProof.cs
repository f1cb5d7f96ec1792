/*
 * AES helpers for byte arrays and whole files, keyed by a SymmetricKey whose Key and IV come from
 * a password through PBKDF2. The array overloads funnel into the offset/count versions, which run
 * a CryptoStream over a MemoryStream with the provider's default mode and padding. The file
 * overloads read the whole file, transform it in memory and overwrite the file in place.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using MigrationTool.Transfer.Core;
using Evritra.Security.KeyAgreement;

namespace MigrationTool.Transfer.Security
{
    public static class CryptoHelper
    {
        public static byte[] Encrypt(byte[] data, SymmetricKey key)
        {
            return Encrypt(data, 0, data.Length, key);
        }
        public static void Encrypt(string filePath, SymmetricKey key)
        {
            if (!CoreLongPathHelper.Instance.FileExists(filePath))
                throw new ArgumentException("Encrypt File does not exist.", filePath);
            // The read-only flag is cleared because FileMode.Open with default access needs write
            // access. The flag is not set back afterwards.
            var attr = File.GetAttributes(filePath);
            if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                attr -= FileAttributes.ReadOnly;
                File.SetAttributes(filePath, attr);
            }
            using (FileStream fs = new FileStream(filePath, FileMode.Open)) {
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);

                // The transform runs before SetLength(0), so if it throws, the file is left
                // untouched. For example, an empty file is rejected by the zero-length check.
                byte[] encrypt = Encrypt(data, 0, data.Length, key);
                fs.SetLength(0); // clear the content of the file
                fs.Write(encrypt, 0, encrypt.Length);
            }
        }
        internal static byte[] Encrypt(byte[] data, int offset,int count, SymmetricKey key)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentNullException("Encrypt data null or 0");
            if (key == null)
                throw new ArgumentNullException("Encrypt key null");
            using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
            {
                using (MemoryStream ms = new MemoryStream())
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(key.Key, key.IV))
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(data, offset, count);
                    // With the default PKCS7 padding, 20 input bytes become 32. An input of
                    // exactly 16 bytes also becomes 32, because a full padding block is added.
                    cs.FlushFinalBlock();
                    //after crypto, it size will extend to ^16
                    return ms.ToArray();
                }
            }
        }
        public static byte[] Decrypt(byte[] data, SymmetricKey key)
        {
            return Decrypt(data, 0, data.Length, key);
        }
        public static void Decrypt(string filePath, SymmetricKey key)
        {
            if (!CoreLongPathHelper.Instance.FileExists(filePath))
                throw new ArgumentException("Decrypt File does not exist.", filePath);
            using (FileStream fs = new FileStream(filePath, FileMode.Open)) {
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);

                // Decryption runs before the file is cleared, so a wrong key that fails the
                // padding check throws and leaves the file as it was.
                byte[] decrypt = Decrypt(data, 0, data.Length, key);
                fs.SetLength(0); // clear the content of the file
                fs.Write(decrypt, 0, decrypt.Length);
                fs.Close();
            }
        }
        internal static byte[] Decrypt(byte[] data, int offset, int count, SymmetricKey key)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentNullException("Decrypt data null or 0");
            if (key == null)
                throw new ArgumentNullException("Decrypt key null");
            using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
            {
                using (MemoryStream ms = new MemoryStream())
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(key.Key, key.IV))
                using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                {
                    cs.Write(data, offset, count);
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }
    }
    /// <summary>
    /// Holds a 32-byte key and an IV, both derived deterministically, so two sides with the same
    /// inputs get identical bytes. The key depends on the password alone. The IV also mixes in "|"
    /// and the session id or app id, so keys that share a password differ only in IV.
    /// </summary>
    public class SymmetricKey
    {
        internal const int KeySize = 32;
        internal const int IVLength12 = 12;
        internal const int IVLength16 = 16;

        /// <summary>
        /// This constructor defaults to a 12-byte IV, while the public one defaults to 16.
        /// </summary>
        internal SymmetricKey(string password, long sessionID, int ivLength = IVLength12)
        {
            Key = DeriveBytes(KeySize, password);
            IV = DeriveBytes(ivLength, password + "|" + sessionID);
        }
        public SymmetricKey(string password, string appid, int ivLength = IVLength16)
        {
            Key = DeriveBytes(KeySize, password);
            IV = DeriveBytes(ivLength, password + "|" + appid);
        }

        internal byte[] Key { get; private set; }
        internal byte[] IV { get; private set; }

        /// <summary>
        /// Each call runs a fresh PBKDF2 derivation with a fixed salt and 10000 iterations.
        /// </summary>
        static byte[] DeriveBytes(int count, string password)
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(password, Encoding.ASCII.GetBytes("MigrationTool Salt"), 10000))
                return deriveBytes.GetBytes(count);
        }
    }
}
