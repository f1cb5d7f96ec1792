/*
 * Keeps named in-memory streams for items compressed to memory, shared by all callers through
 * Instance, with every dictionary access under a lock on the instance. CreateMemoryBuffer hands
 * out a new stream only while the buffers total at most 2 GiB and a fifth of physical memory stays
 * free. QueryBuffer, which DownloadServlet calls with an item's FullName, returns the stored
 * stream, and RemoveBuffer or Reset closes and forgets streams.
 */
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MigrationTool.Transfer.Servlets
{
    /// <summary>
    /// memory stream buffer for memory item
    /// </summary>
    public class MemoryStreamBufferHelper
    {
        public static MemoryStreamBufferHelper Instance { get; private set; } = new MemoryStreamBufferHelper();

        private Dictionary<string, MemoryStream> Buffer { get; set; }

        private MemoryStreamBufferHelper()
        {
            Buffer = new Dictionary<string, MemoryStream>();

        }

        /// <summary>
        /// Always false in a 32-bit process. In a 64-bit one, true when available physical memory
        /// exceeds 20% of the total: 16 GiB total gives a 3.2 GiB reserve, so 4 GiB available
        /// passes and 3 GiB doesn't.
        /// </summary>
        private bool IsReversedMemoryEnough()
        {

            if(ProcessHelper.Is64BitProcess)
            {
                var memoryStatus = MemoryHelper.GetMemoryStatus();
                LogHelper.LogInfo("CurrentMemoryStatus:{0}", JsonHelper.ToJson(memoryStatus));
                ulong avail = MemoryHelper.GetAvailPhysMemory(memoryStatus);

                ulong reserved = (ulong)(MemoryHelper.GetTotalPhysMemory(memoryStatus)*0.2);
                if (avail > reserved)
                {
                    LogHelper.LogInfo("memory available for compression {0}>{1}", avail, reserved);
                    // reserved 20% memory at least
                    return true;
                }
            }
            return false;
        }

        public MemoryStream CreateMemoryBuffer(string guid)
        {
            MemoryStream ms = null;

            // The L suffix makes 1024*1024*1024*2L a long, 2147483648 bytes; an all-int product
            // would overflow. Size is read outside the dictionary lock, so the limit is checked
            // against the total at that moment.
            if (Size > 1024*1024*1024*2L)
            {
               
                LogHelper.LogInfo("Memory Buffer is too large");
                return ms;
            }

            if(!IsReversedMemoryEnough())
            {
                return ms;
            }
            
            lock (this)
            {
                // A key that is already present gets null, not its existing stream.
                if(!Buffer.ContainsKey(guid))
                {
                    ms = new MemoryStream();
                    Buffer[guid] = ms;
                }
            }
            return ms;
        }

        public MemoryStream QueryBuffer(string guid)
        {
            lock (this)
            {
                if(Buffer.ContainsKey(guid))
                {
                    return Buffer[guid];
                }
            }

            return null;
        }

        public bool RemoveBuffer(string guid)
        {
            lock (this)
            {
                // The stream is closed as well as removed, so callers still holding it can no
                // longer read it.
                if(Buffer.ContainsKey(guid))
                {
                    Buffer[guid].Close();
                    Buffer.Remove(guid);
                    return true;
                }
            }
            return false;
        }

        public long Size
        {
            get
            {
                long totalSize = 0;
                lock (this)
                {
                    // Lengths are summed from a copy of the values taken under the lock; an error
                    // is logged, and the partial sum is returned.
                    var list = Buffer.Values.ToList();
                    // usually, enumerating the list won't throw any exception
                    // but, in case of it change size due to an async call, we need to capture the exception
                    try
                    {
                        list.ForEach(item => {
                            totalSize = totalSize + item.Length; });
                    }
                    catch(Exception ex)
                    {
                        LogHelper.LogError("An error occur in memory buffer:{0}", ex.Message);
                    }
                }
                return totalSize;
            }
        }

        public void Reset()
        {
            lock (this)
            {
                foreach (var item in Buffer)
                {
                    item.Value.Close();
                }
                Buffer.Clear();
            }
        }
    }
}
