/*
 * P/Invoke declarations for the Windows functions the tests use to read and change live host
 * settings: system parameters including high contrast, system metrics, caret blink time, the
 * dynamic time zone and the active power scheme's AC values. Every call binds to the libwinapi.so
 * library named in Host.
 */
using System;
using System.Runtime.InteropServices;

namespace DataMigration.Tests
{
    /// <summary>
    /// What a user would change in Control Panel: the live values of the Windows host, reached
    /// here through its stand-in (stubs/winapi).
    /// </summary>
    internal static class WindowsHost
    {
        private const string Host = "libwinapi.so";

        /// <summary>
        /// Sequential with Unicode strings, matching HIGHCONTRAST; Size must hold the struct's
        /// size, as Win32 expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HighContrast
        {
            public uint Size;
            public int Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Scheme;
        }

        [DllImport(Host)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

        /// <summary>
        /// Same entry point as the int overload; only the ref parameter's type differs.
        /// </summary>
        [DllImport(Host, EntryPoint = "SystemParametersInfo")]
        public static extern bool SystemParametersInfo(uint action, uint param, ref HighContrast value, uint winIni);

        [DllImport(Host)]
        public static extern int GetSystemMetrics(int index);

        [DllImport(Host)]
        public static extern uint GetCaretBlinkTime();

        [DllImport(Host)]
        public static extern bool SetCaretBlinkTime(uint ms);

        /// <summary>
        /// DYNAMIC_TIME_ZONE_INFORMATION as 432 bytes: Bias at 0, TimeZoneKeyName at 172.
        /// </summary>
        [DllImport(Host)]
        public static extern int GetDynamicTimeZoneInformation(byte[] info);

        /// <summary>
        /// Takes a buffer with the same 432-byte layout that GetDynamicTimeZoneInformation fills.
        /// </summary>
        [DllImport(Host)]
        public static extern bool SetDynamicTimeZoneInformation(byte[] info);

        /// <summary>
        /// scheme receives a pointer to the active scheme's GUID, which the read and write calls
        /// take as their scheme argument.
        /// </summary>
        [DllImport(Host)]
        public static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);

        /// <summary>
        /// Returns a Win32 error code, 0 on success; value receives the AC setting's index.
        /// </summary>
        [DllImport(Host)]
        public static extern uint PowerReadACValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, out uint value);

        [DllImport(Host)]
        public static extern uint PowerWriteACValueIndex(IntPtr root, IntPtr scheme, ref Guid subgroup, ref Guid setting, uint value);
    }
}
