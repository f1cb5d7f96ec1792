/*
 * Wraps a source in HugeFileStream and applies AESCTR in place. Bytes read are encrypted before
 * they are returned, and bytes written are decrypted before they reach the base stream. With a
 * null encryptor, data passes through unchanged.
 */
using System.IO;
using System.Security.Cryptography;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.IO;
using Evritra.Security.KeyAgreement;

namespace MigrationTool.Transfer.Security
{
    class SecureStream : HugeFileStream
    {
        AESCTR m_AESEncryptor;

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // Only the n bytes actually read are transformed. At end of stream, 0 is returned
                // without calling the encryptor.
                int n = base.Read(buffer, offset, count);
                if (n > 0)
                {
                    if (m_AESEncryptor != null)
                        m_AESEncryptor.Encrypt(buffer, offset, n, buffer, offset);
                    return n;
                }
                return 0;
            }
            catch
            {
                throw;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_AESEncryptor != null)
                m_AESEncryptor.Decrypt(buffer, offset, count, buffer, offset);
            base.Write(buffer, offset, count);
        }

        public SecureStream(Stream source, AESCTR aesEncryptor)
            : base(source)
        {
            m_AESEncryptor = aesEncryptor;
        }
    }
}
