/*
 * Implements IEncryption by building a new AESCppCryptor for every Encrypt or Decrypt call. The
 * stored SecureString is turned into plain text, Base64-decoded into key bytes, and then passed to
 * DestroyPlainString once the cryptor exists. Each using block disposes its cryptor, releasing the
 * native handle, as soon as the single operation ends.
 */
using DataMigration.Utilities;
using dmService.Services;
using dmService.USBEncryption.Interface;
using MigrationTool.Transfer.Helper;
using System;
using System.Security;
using System.Security.Cryptography;

namespace dmService.USBEncryption
{
    class AESEncryption : IEncryption
    {
        private SecureString _key;

        public AESEncryption(SecureString key)
        {
            _key = key;
        }

        private AESCppCryptor GetAESEncryptor(SecureString key)
        {
            string multiformat_key = SecureStringExtension.ToUnsecureString(key);
            if (null == multiformat_key)
            {
                // A null key text stops here, before any native cryptor is created.
                throw new ArgumentNullException("The encrypt key is null");
            }
            // The stored key text must be Base64. For example, 44 Base64 characters decode to a
            // 32-byte key.
            AESCppCryptor cryptor = new AESCppCryptor(Convert.FromBase64String(multiformat_key));
            SecureStringHelper.DestroyPlainString(multiformat_key);
            return cryptor;
        }

        public void Decrypt(byte[] ciphertext, int ciphertextOffset, int length, byte[] plaintext, int plaintextOffset)
        {
            using (var aes = GetAESEncryptor(_key))
            {
                aes.Decrypt(ciphertext, ciphertextOffset, length, plaintext, plaintextOffset);
            }
        }

        public void Encrypt(byte[] plaintext, int plaintextOffset, int length, byte[] ciphertext, int ciphertextOffset)
        {
            using (var aes = GetAESEncryptor(_key))
            {
                aes.Encrypt(plaintext, plaintextOffset, length, ciphertext, ciphertextOffset);
            }
        }

    }
}
