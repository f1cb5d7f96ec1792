/*
 * Reads a snapshot of the machine's memory figures from the Windows GlobalMemoryStatusEx call and
 * exposes its total and available physical memory, in bytes.
 */
using System.Runtime.InteropServices;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// Physical memory figures from kernel32's GlobalMemoryStatusEx.
    /// </summary>
    public static class MemoryHelper
    {
        /// <summary>
        /// Sequential layout maps the fields by position, so their order and types must match the
        /// native structure exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        public static MEMORYSTATUSEX GetMemoryStatus()
        {
            // The call requires dwLength to hold the structure's size before it is made.
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            GlobalMemoryStatusEx(ref status);
            return status;
        }

        /// <summary>
        /// Bytes of physical memory free when the snapshot was taken.
        /// </summary>
        public static ulong GetAvailPhysMemory(MEMORYSTATUSEX status)
        {
            return status.ullAvailPhys;
        }

        public static ulong GetTotalPhysMemory(MEMORYSTATUSEX status)
        {
            return status.ullTotalPhys;
        }
    }
}
