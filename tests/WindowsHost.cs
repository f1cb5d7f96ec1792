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

        [DllImport(Host)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

        [DllImport(Host)]
        public static extern int GetSystemMetrics(int index);

        [DllImport(Host)]
        public static extern uint GetCaretBlinkTime();

        [DllImport(Host)]
        public static extern bool SetCaretBlinkTime(uint ms);
    }
}
