using System;
using System.Runtime.InteropServices;

namespace DataMigration.OSSettings
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }

    /// <summary>
    /// DYNAMIC_TIME_ZONE_INFORMATION. Public, so that DataContractSerializer can write it into
    /// the module's XML.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DynamicTimeZoneInformation
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SystemTime StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SystemTime DaylightDate;
        public int DaylightBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string TimeZoneKeyName;
        [MarshalAs(UnmanagedType.U1)]
        public bool DynamicDaylightTimeDisabled;
    }

    /// <summary>
    /// The time zone calls and the token privilege they need.
    /// </summary>
    public static class CommonCommand
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x0002;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Returns the time zone id (0 unknown, 1 standard, 2 daylight) or -1 when it fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetDynamicTimeZoneInformation(ref DynamicTimeZoneInformation lpTimeZoneInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetDynamicTimeZoneInformation(ref DynamicTimeZoneInformation lpTimeZoneInformation);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        /// <summary>
        /// Turns a privilege of this process's token on or off.
        /// </summary>
        public static bool EnablePrivilege(string privilege, bool enable)
        {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                return false;
            }
            try
            {
                var state = new TokenPrivileges { PrivilegeCount = 1, Attributes = enable ? SE_PRIVILEGE_ENABLED : 0 };
                return LookupPrivilegeValue(null, privilege, out state.Luid)
                    && AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
