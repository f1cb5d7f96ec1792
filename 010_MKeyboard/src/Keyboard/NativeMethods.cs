/*
 * Declares the user32 calls that read and set the keyboard repeat speed, repeat delay and caret
 * blink time; SystemParametersInfo takes its save-and-broadcast flags from InvokeHelper.SPIF.
 */
using System.Runtime.InteropServices;
using DataMigration.Utilities;

namespace MKeyboard.Keyboard
{
    /// <summary>
    /// The user32 calls behind the keyboard settings.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The uiAction codes of SystemParametersInfo, cast to uint when passed: the GET codes
        /// write the current value into pvParam, and the SET codes take the new value in uiParam.
        /// </summary>
        public enum SPIAction : uint
        {
            GETKEYBOARDSPEED = 0x000A,
            SETKEYBOARDSPEED = 0x000B,
            GETKEYBOARDDELAY = 0x0016,
            SETKEYBOARDDELAY = 0x0017,
        }

        /// <summary>
        /// With SPIF.None a SET call changes the setting without storing it in the user profile or
        /// announcing it to other windows.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, InvokeHelper.SPIF fWinIni);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetCaretBlinkTime();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetCaretBlinkTime(uint uMSeconds);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();
    }
}
