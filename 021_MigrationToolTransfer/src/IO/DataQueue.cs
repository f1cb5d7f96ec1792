/*
 * A bounded FIFO of byte arrays. Enqueue refuses new items once the count reaches the capacity,
 * and TryDequeue hands out the oldest array. Both go through the same lock object, so producer and
 * consumer threads can share one instance.
 */
using System.Collections.Generic;

namespace MigrationTool.Transfer.IO
{
    public class DataQueue
    {
        private readonly Queue<byte[]> datas = null;
        private readonly int capability = 0;
        private readonly object obj = new object();

        public DataQueue(int capability)
        {
            this.capability = capability;
            this.datas = new Queue<byte[]>(capability);
        }

        public bool Enqueue(byte[] data)
        {
            lock (obj)
            {
                // A full queue returns false instead of blocking, so retrying is up to the caller;
                // with a capacity of 0 every enqueue fails.
                if (this.IsFill)
                {
                    return false;
                }
                this.datas.Enqueue(data);
            }

            return true;
        }

        public bool TryDequeue(out byte[] data)
        {
            lock (obj)
            {
                if (this.Available)
                {
                    data = this.datas.Dequeue();

                    return true;
                }
            }

            // On an empty queue the out value is null, so callers must check the return value
            // before using it.
            data = null;
            return false;
        }

        public void Clear()
        {
            lock (obj)
            {
                this.datas.Clear();
            }
        }

        internal bool IsFill { get { return datas.Count >= capability; } }

        internal bool Available { get { return datas.Count > 0; } }
    }
}
