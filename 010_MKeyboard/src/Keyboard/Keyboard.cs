/*
 * Reads and writes the current user's keyboard repeat delay, repeat speed, caret blink time and
 * cursor blink rate, carrying them in a KeyboardInfo. The repeat values and caret blink time go
 * through native system-parameter and caret calls, while the cursor blink rate is read and written
 * as a string in the current user's registry. Capture fills a new KeyboardInfo and Apply pushes
 * one back in a fixed order. Both log any failure with the class and method name and then rethrow
 * it, so the caller still sees the exception.
 */
using System;
using System.Reflection;

using DataMigration.Utilities;
using DataMigration.OSSettings;

using Microsoft.Win32;
using SettingTemplate.Common;

using RegManager = SettingTemplate.Common.RegManager;

namespace MKeyboard.Keyboard
{
    /// <summary>
    /// 键盘参数类
    /// </summary>
    public sealed class Keyboard
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that Capture reads and Apply writes for the cursor blink
        /// rate, so both sides touch the same value.
        /// </summary>
        private const string REG_KEYNAME_DESKTOP = @"Control Panel\Desktop";
        /// <summary>
        /// These public names are also the XML attribute names MKeyboard writes and reads, so
        /// renaming one changes the saved file format and stops older files from being read.
        /// </summary>
        public const string ATTR_CARET_BLINK_TIME = @"CaretBlinkTime"; 
        public const string ATTR_CURSOR_BLINK_RATE = @"CursorBlinkRate";
        public const string ATTR_KEYBOARD_SPEED = @"KeyboardSpeed";
        public const string ATTR_KEYBOARD_DELAY = @"KeyboardDelay";

        /// <summary>
        /// Private and empty because every member is static; the class is never instantiated.
        /// </summary>
        private Keyboard() { }

        /// <summary>
        /// 捕获当前系统的键盘参数到结构体
        /// </summary>
        /// <param name="info"></param>
        public static void Capture(out KeyboardInfo info)
        {
            // If the Desktop subkey cannot be opened, CursorBlinkRate stays null while the other
            // three fields are still filled.
            info = new KeyboardInfo();
            try
            {
                //得到键盘延迟
                info.KeyboardDelay = GetRepeatDelay();

                //得到键盘速率
                info.KeyboardSpeed = GetRepeatSpeed();

                //得到键盘的光标闪烁速率
                info.CaretBlinkTime = NativeMethods.GetCaretBlinkTime();

                //得到鼠标的光标闪烁速率
                // 此接口实际是通过注册表读取的信息
                RegistryKey pCU = Registry.CurrentUser.OpenSubKey(REG_KEYNAME_DESKTOP);
                // OpenSubKey returns null when the subkey does not exist; the read is then skipped
                // rather than failing.
                if (pCU != null)
                {
                    try
                    {
                        info.CursorBlinkRate = RegManager.GetKeyValueString(ATTR_CURSOR_BLINK_RATE, ref pCU);
                    }
                    finally
                    {
                        // Runs in finally so the registry handle is released even when the value
                        // read throws.
                        pCU.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs type name, method name and message, then rethrows so MKeyboard's own catch
                // also receives the failure.
                LogHelper.LogError(
                    LogHelper.Logger
                    , @"An error occur when Capturing {0}:{1}:{2}"
                    , MethodBase.GetCurrentMethod().DeclaringType.Name
                    , MethodBase.GetCurrentMethod().Name
                    , ex.Message
                    );
                throw ex;
            }
        }

        /// <summary>
        /// 应用键盘参数
        /// </summary>
        /// <param name="info"></param>
        public static void Apply(KeyboardInfo info)
        {
            // The four steps run in order; if one throws, the earlier ones stay applied and the
            // later ones are skipped.
            try
            {
                //设置键盘延迟
                SetRepeatDelay(info.KeyboardDelay);
                
                //设置键盘速率
                SetRepeatSpeed(info.KeyboardSpeed);
                
                //设置键盘的光标闪烁速率
                NativeMethods.SetCaretBlinkTime(info.CaretBlinkTime);

                //设置鼠标的光标闪烁速率    
                RegManager.SetRegValueString(Registry.CurrentUser, REG_KEYNAME_DESKTOP, ATTR_CURSOR_BLINK_RATE, info.CursorBlinkRate);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(
                    LogHelper.Logger
                    , @"An error occur when Applying {0}:{1}:{2}"
                    , MethodBase.GetCurrentMethod().DeclaringType.Name
                    , MethodBase.GetCurrentMethod().Name
                    , ex.Message
                    );
                throw ex;
            }
        }


        #region 键盘设置方法
        /// <summary>
        /// 获取键盘延迟
        /// </summary>
        public static int GetRepeatDelay() 
        {
            //获取键盘延迟
            int localValue = -1;
            // The action code selects the delay query and the result is written back through the
            // ref argument; localValue starts at -1, and that is what is returned if the call
            // leaves it unchanged. A flags value of 0 means the read persists and broadcasts
            // nothing.
            NativeMethods.SystemParametersInfo((uint)NativeMethods.SPIAction.GETKEYBOARDDELAY, 0, ref localValue, 0u);            
            NativeMethods.GetLastError();
            return localValue;
        }

        /// <summary>
        /// 设置键盘延迟
        /// </summary>
        /// <param name="kbDelay"></param>
        public static void SetRepeatDelay(int kbDelay) 
        {
            int res = 0;
            // For a set action the new value travels in uiParam and res is only a placeholder for
            // the ref argument; the combined flags save the value to the user profile and
            // broadcast the settings change to other windows.
            NativeMethods.SystemParametersInfo(
                (uint)NativeMethods.SPIAction.SETKEYBOARDDELAY,
                (uint)kbDelay,
                ref res,
                (InvokeHelper.SPIF)((uint)InvokeHelper.SPIF.SENDWININICHANGE | (uint)InvokeHelper.SPIF.UPDATEINIFILE));
        }

        /// <summary>
        /// 获取键盘速率
        /// </summary>
        public static int GetRepeatSpeed() 
        {
             //获取键盘速度
            int localValue = -1;

            // Same query pattern as GetRepeatDelay, selecting the repeat-speed action instead; -1
            // is again the starting value.
            NativeMethods.SystemParametersInfo((uint)NativeMethods.SPIAction.GETKEYBOARDSPEED, 0, ref localValue, 0u);
            return localValue;
        }

        /// <summary>
        /// 设置键盘速率
        /// </summary>
        /// <param name="kbSpeed"></param>
        public static void SetRepeatSpeed(int kbSpeed) 
        {
            int res = 0;
            // Same set pattern as SetRepeatDelay: the speed goes in uiParam and the flags persist
            // and broadcast it.
            NativeMethods.SystemParametersInfo(
                (uint)NativeMethods.SPIAction.SETKEYBOARDSPEED,
                (uint)kbSpeed,
                ref res,
                (InvokeHelper.SPIF)((uint)InvokeHelper.SPIF.SENDWININICHANGE | (uint)InvokeHelper.SPIF.UPDATEINIFILE));
        } 
        #endregion
       
    }


    /// <summary>
    /// Plain holder passed between capture and apply; fields never assigned keep their defaults of
    /// 0 or null.
    /// </summary>
    public class KeyboardInfo
    {
        public int KeyboardDelay { set; get; }
        public int KeyboardSpeed { set; get; }
        public uint CaretBlinkTime { set; get; }
        public string CursorBlinkRate { set; get; }
    }
}
