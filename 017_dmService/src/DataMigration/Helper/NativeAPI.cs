using System.Runtime.InteropServices;
using System.Security;

namespace DataMigration.Helper
{
    public static class NativeAPI
    {
        //广播电源消息
        public const int WM_POWERBROADCAST = 0x0218;

        //系统自动恢复
        public const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        //挂起
        public const int PBT_APMSUSPEND = 0x0004;

        /// <summary>
        /// Fills the struct passed by ref and returns false when the call fails, in which case its
        /// fields should not be trusted. Field order and sizes must match the native layout: four
        /// bytes followed by two ints, twelve bytes in total. A BatteryLifePercent of 255 and
        /// lifetimes of -1 mean unknown, so check for them before doing arithmetic.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemPowerStatus", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS systemPowerStatus);

        /// <summary>
        /// SYSTEM_POWER_STATUS
        /// </summary>
        /// <remarks>
        /// <![CDATA[The structure corresponds to an unmanaged
        /// <see href="http://msdn.microsoft.com/en-us/library/aa372694(VS.85).aspx">SYSTEM_POWER_STATUS</see> structure.]]>
        /// </remarks>
        public struct SYSTEM_POWER_STATUS
        {
            /// <summary>
            /// The AC power status.
            /// </summary>
            public byte ACLineStatus;
            /// <summary>
            /// The battery charge status.
            /// </summary>
            public byte BatteryFlag;
            /// <summary>
            /// The percentage of full battery charge remaining. This member can be a value in the range 0 to 100, or 255 if status is unknown.
            /// </summary>
            public byte BatteryLifePercent;
            /// <summary>
            /// Reserved; set to zero.
            /// </summary>
            public byte Reserved1;
            /// <summary>
            /// The number of seconds of battery life remaining, or –1 if remaining seconds are unknown.
            /// </summary>
            public int BatteryLifeTime;
            /// <summary>
            /// The number of seconds of battery life when at full charge, or –1 if full lifetime is unknown.
            /// </summary>
            public int BatteryFullLifeTime;
        }

        /// <summary>
        /// Values of SYSTEM_POWER_STATUS.ACLineStatus.
        /// </summary>
        public enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 255,
        }
    }
}
