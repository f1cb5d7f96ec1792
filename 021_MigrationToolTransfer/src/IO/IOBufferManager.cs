/*
 * A process-wide pool of at most eight IOBuffers, about 32 MiB in total. The singleton is created
 * lazily under a double-checked lock. Acquire reuses a free buffer or creates a new one and
 * records it as used, and Release moves it back to the free queue. One lock guards both
 * collections.
 */
using System.Collections.Generic;

namespace MigrationTool.Transfer.IO
{
    internal class IOBufferManager
    {
        private const int Max = 8;
        private readonly object l = new object();
        private readonly Queue<IOBuffer> freeBuffers = new Queue<IOBuffer>();
        private readonly List<IOBuffer> usedBuffers = new List<IOBuffer>();
        private static IOBufferManager INSTANCE = null;
        private static readonly object INSTANCE_LOCKER = new object();

        public static IOBufferManager Instance
        {
            get
            {
                if (IOBufferManager.INSTANCE != null) return IOBufferManager.INSTANCE;
                lock (IOBufferManager.INSTANCE_LOCKER)
                {
                    if (IOBufferManager.INSTANCE == null) IOBufferManager.INSTANCE = new IOBufferManager();
                }
                return IOBufferManager.INSTANCE;
            }
        }

        public int Count
        {
            get
            {
                return this.freeBuffers.Count + this.usedBuffers.Count;
            }
        }

        public IOBuffer Acquire()
        {
            lock (this.l)
            {
                // Returns null instead of waiting once eight buffers are in use, so every caller
                // must handle a missing buffer.
                if (this.Count > Max || this.usedBuffers.Count == Max) return null;

                IOBuffer result = (this.freeBuffers.Count > 0) ? this.freeBuffers.Dequeue() : new SafeBuffer();
                this.usedBuffers.Add(result);
                return result;
            }
        }

        public void Release(IOBuffer buffer)
        {
            lock (this.l)
            {
                // Only buffers currently recorded as used are returned to the free queue, so
                // releasing the same buffer twice, or a foreign one, does nothing.
                if (this.usedBuffers.Remove(buffer))
                {
                    freeBuffers.Enqueue(buffer);
                }
            }
        }

        /// <summary>
        /// The concrete type the pool creates, since IOBuffer itself is abstract.
        /// </summary>
        private class SafeBuffer : IOBuffer
        {
        }
    }
}
