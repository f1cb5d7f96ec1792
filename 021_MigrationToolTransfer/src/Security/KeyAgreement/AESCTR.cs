using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Evritra.Security.KeyAgreement
{
    /// <summary>
    /// AES in counter mode over any number of bytes, in place or not. The counter block starts
    /// at zero for a new key; encryption and decryption each keep their own position in the key
    /// stream, so one instance serves both directions of a channel.
    /// </summary>
    public class AESCTR
    {
        private const int BlockSize = 16;

        private readonly KeyStream encryptStream;
        private readonly KeyStream decryptStream;

        public AESCTR(byte[] key)
        {
            encryptStream = new KeyStream(key);
            decryptStream = new KeyStream(key);
        }

        public void Encrypt(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            encryptStream.Apply(input, inputOffset, count, output, outputOffset);
        }

        public void Decrypt(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            decryptStream.Apply(input, inputOffset, count, output, outputOffset);
        }

        private class KeyStream
        {
            private readonly AesEngine engine = new AesEngine();
            private readonly byte[] counter = new byte[BlockSize];
            private readonly byte[] block = new byte[BlockSize];
            private int used = BlockSize;

            internal KeyStream(byte[] key)
            {
                engine.Init(true, new KeyParameter(key));
            }

            internal void Apply(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
            {
                lock (this)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (used == BlockSize)
                        {
                            engine.ProcessBlock(counter, 0, block, 0);
                            Increment();
                            used = 0;
                        }
                        output[outputOffset + i] = (byte)(input[inputOffset + i] ^ block[used++]);
                    }
                }
            }

            private void Increment()
            {
                for (int i = BlockSize - 1; i >= 0 && ++counter[i] == 0; i--)
                {
                }
            }
        }
    }
}
