/*
 * Wraps a native cryptor library through P/Invoke. The constructor copies the key bytes to
 * unmanaged memory, gets a numeric cryptor handle from the library's Initialize, and frees that
 * copy. Encrypt and Decrypt copy the caller's bytes into unmanaged buffers, call the native
 * routine with the handle, and copy the result back into the caller's array. Dispose passes the
 * handle to Uninitialize, so each instance is meant to be disposed after its calls.
 */
using System; 
using System.Runtime.InteropServices; 
namespace dmService.USBEncryption
{
    class AESCppCryptor : IDisposable
    {
        /// <summary>
        /// Handle returned by the native Initialize. It is the first argument of every native call
        /// and is released in Dispose.
        /// </summary>
        private int cryptorID = 0;
 
        [DllImport("AESCTR.dll")] private static extern int Initialize(IntPtr aesKey, int size);

        [DllImport("AESCTR.dll")] private static extern int Uninitialize(int number);
 
        [DllImport("AESCTR.dll")] private static extern void Encrypt(int number,IntPtr ciphertext, int ciphertextOffset, int length, IntPtr plaintext, int plaintextOffset);
 
        [DllImport("AESCTR.dll")] private static extern void Decrypt(int number,IntPtr plaintext, int plaintextOffset, int length, IntPtr ciphertext, int ciphertextOffset);
 
        public AESCppCryptor(byte[] key)
        {
            // The key must hold at least one byte, because key[0] is read to size the buffer.
            // Marshal.SizeOf of a byte is 1, so a 32-byte key allocates 32 bytes.
            IntPtr keyPtr = Marshal.AllocHGlobal(Marshal.SizeOf(key[0]) * key.Length);
            Marshal.Copy(key, 0, keyPtr, key.Length);
            cryptorID = Initialize(keyPtr, key.Length);
            DataMigration.Utilities.LogHelper.LogDebug(DataMigration.Utilities.LogHelper.Logger, "AESCppCryptor: get cryptor, ID: {0}", cryptorID);
            // The unmanaged key copy is freed once Initialize returns, so the key does not stay in
            // unmanaged memory past the constructor.
            Marshal.FreeHGlobal(keyPtr);
        }
 
        public void Dispose()
        { 
            Uninitialize(cryptorID);
        }
        public void Encrypt(byte[] plaintext, int plaintextOffset, int length, byte[] ciphertext, int ciphertextOffset)
        {
            IntPtr ptext = Marshal.AllocHGlobal(Marshal.SizeOf(plaintext[0]) * plaintext.Length);
            // Only length bytes from plaintextOffset are copied, and they go to the start of the
            // buffer. That is why the native call uses offset 0 on both sides.
            Marshal.Copy(plaintext, plaintextOffset, ptext, length);
            IntPtr ctext = Marshal.AllocHGlobal(Marshal.SizeOf(plaintext[0]) * plaintext.Length);
            Encrypt(cryptorID,ctext, 0, length, ptext, 0);
            // The result is written at ciphertextOffset in the caller's array, which needs room
            // for length bytes from there.
            Marshal.Copy(ctext, ciphertext, ciphertextOffset, length);
            Marshal.FreeHGlobal(ptext);
            Marshal.FreeHGlobal(ctext);
        }
 
        public void Decrypt(byte[] ciphertext, int ciphertextOffset, int length, byte[] plaintext, int plaintextOffset)
        {
            IntPtr ptext = Marshal.AllocHGlobal(Marshal.SizeOf(plaintext[0]) * plaintext.Length);
            IntPtr ctext = Marshal.AllocHGlobal(Marshal.SizeOf(plaintext[0]) * plaintext.Length);
            // Mirrors Encrypt: the length input bytes go to the start of ctext, and the output is
            // copied to plaintextOffset.
            Marshal.Copy(ciphertext, ciphertextOffset, ctext, length);
            Decrypt(cryptorID,ptext, 0, length, ctext, 0);
            Marshal.Copy(ptext, plaintext, plaintextOffset, length);
            Marshal.FreeHGlobal(ptext);
            Marshal.FreeHGlobal(ctext);
        }
    }
}
