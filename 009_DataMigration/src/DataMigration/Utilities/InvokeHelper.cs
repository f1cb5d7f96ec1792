using System;
using System.Runtime.InteropServices;

namespace DataMigration.Utilities
{
    /// <summary>
    /// Windows calls shared by the settings modules.
    /// </summary>
    public static class InvokeHelper
    {
        public enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified,
        }

        /// <summary>
        /// The fWinIni flags of SystemParametersInfo.
        /// </summary>
        [Flags]
        public enum SPIF : uint
        {
            None = 0,
            UPDATEINIFILE = 0x01,
            SENDWININICHANGE = 0x02,
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, string lpBuffer);

        /// <summary>
        /// Bit mask of the drive letters in use: bit 0 is A:, bit 25 is Z:.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetLogicalDrives();
    }
}
