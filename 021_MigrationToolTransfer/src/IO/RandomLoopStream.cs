/*
 * Serves an endless stream of random bytes: the constructor fills one buffer once, and each Read
 * copies from it, wrapping back to the start when a read runs past the end. Read always reports
 * the full count it was asked for.
 */
using System;
using System.IO;

namespace MigrationTool.Transfer.IO
{
    internal class RandomLoopStream : MemoryStream
    {
        private int size;
        private int curOffset;
        private byte[] randomBuffer;

        public override int Read(byte[] buffer, int offset, int count) {
            // Wrap case, for example size 10, curOffset 8, count 5: num is 3, so 2 bytes come from
            // offsets 8 and 9, 3 bytes come from the start, and curOffset becomes 3.
            if (curOffset + count > size) {
                int num = curOffset + count - size;
                Buffer.BlockCopy(randomBuffer, curOffset, buffer, offset, count - num);
                Buffer.BlockCopy(randomBuffer, 0, buffer, offset + count - num, num);
                curOffset = num;
            } else {
                Buffer.BlockCopy(randomBuffer, curOffset, buffer, offset, count);
                curOffset += count;
            }
            return count;
        }

        /// <summary>
        /// The default loop size is 10 MiB (10 * 1024 * 1024 bytes).
        /// </summary>
        public RandomLoopStream(int loopSize = 10485760) {
            randomBuffer = new byte[loopSize];
            new Random().NextBytes(randomBuffer);
            size = loopSize;
        }
    }
}
