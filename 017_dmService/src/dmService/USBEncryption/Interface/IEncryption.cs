/*
 * Encrypts or decrypts length bytes from one buffer at an offset into another buffer at an offset.
 */
namespace dmService.USBEncryption.Interface
{
    public interface IEncryption
    {
        void Encrypt(byte[] plaintext, int plaintextOffset, int length, byte[] ciphertext, int ciphertextOffset); 
        void Decrypt(byte[] ciphertext, int ciphertextOffset, int length, byte[] plaintext, int plaintextOffset);
    }
}
