/*
 * A fixed 4 MiB byte block with a fill mark (Length) and a read mark (Position). CopyFrom appends
 * at Length, CopyTo takes bytes from Position, and Clear resets both marks so the array can be
 * reused without reallocating. Neither copy checks bounds itself; Array.Copy throws when a copy
 * would run past the array.
 */
using System;

namespace MigrationTool.Transfer.IO
{
    internal abstract class IOBuffer
    {
        internal const int LENGTH = 4 * 1024 * 1024;
        public byte[] Bytes { get; private set; }
        public int Length { get; set; }
        public int Position { get; private set; }
        /// <summary>
        /// The free space after Length, counted regardless of how far Position has moved.
        /// </summary>
        public int AvailableCapacity { get { return IOBuffer.LENGTH - this.Length; } }

        public IOBuffer()
        {
            this.Bytes = new byte[IOBuffer.LENGTH];
            this.Length = 0;
            this.Position = 0;
        }

        public void CopyFrom(Array sourceArray, int sourceIndex, int length)
        {
            Array.Copy(sourceArray, sourceIndex, this.Bytes, this.Length, length);
            this.Length += length;
        }

        public void CopyTo(Array destinationArray, int destination, int length)
        {
            Array.Copy(this.Bytes, this.Position, destinationArray, destination, length);
            this.Position += length;
        }

        public void Clear() {
            this.Length = 0;
            this.Position = 0;
        }
    }
}
