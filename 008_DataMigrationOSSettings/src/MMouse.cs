/*
 * Moves the mouse button-swap setting and the Mouse Keys accessibility settings from one machine
 * to another. Capture reads both from Windows through user32, storing the swap metric as decimal
 * text and the MOUSEKEYS struct as JSON. It then hands that two-entry dictionary, with the encrypt
 * handler, to XmlHelper to write mouse.xml under the save path. Apply loads the file back with
 * both handlers, writes the swap value and then the struct. Both methods report through OnStatus
 * and OnProgress (Processing at 0, a middle step, then Completed and 100, or Failed with code -1)
 * and never rethrow.
 */
namespace DataMigration.OSSettings
{
    using NLog;
    using Newtonsoft.Json;
    using MigrationTool.Transfer.Core;
    using DataMigration.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Holds no state besides the host-subscribed events; each Capture or Apply call works only
    /// from its arguments and the live system settings.
    /// </summary>
    public class MMouse : MTemplate
    {
        /// <summary>
        /// Used for progress messages, each prefixed by FormatMessage; the private logger below
        /// records only the SystemParametersInfo errors.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Not invoked here; it is only handed to XmlHelper when Apply loads the settings file.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;

        /// <summary>
        /// Passed to XmlHelper both when Capture saves and when Apply loads.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;

        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;

        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        #region Api
        public override string GetModuleID()
        {
            return MouseConfig.ModuleId;
        }

        public override int GetGroup()
        {
            return 0;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.Mouse;
        }

        /// <summary>
        /// Any exception, including an empty savePath, ends in Failed with code -1 and a log line,
        /// so callers learn of failure only through OnStatus.
        /// </summary>
        public override void Capture(string savePath)
        {
            try
            {
                Logger.Info(FormatMessage("Capture enter."));
                OnStatusUpdated(MouseConfig.ModuleId, MigrationStatus.Processing, 0, null);
                OnProgressUpdated(MouseConfig.ModuleId, 0);

                if (string.IsNullOrEmpty(savePath))
                {
                    throw new Exception("SavePath is null or empty.");
                }

                var settings = new Dictionary<string, string>();
                // cbSize must carry the struct size before the call; Marshal.SizeOf gives the
                // unmanaged size, 7 ints × 4 bytes = 28.
                MouseConfig.MOUSEKEYS mk = new MouseConfig.MOUSEKEYS();
                mk.cbSize = Marshal.SizeOf(mk);
                uint size = (uint)Marshal.SizeOf(mk);

                bool blnResult = MouseConfig.SystemParametersInfo(MouseConfig.SPI_GETMOUSEKEYS, size, ref mk, MouseConfig.SPIF_UPDATEINIFILE | MouseConfig.SPIF_SENDCHANGE);
                // Not fatal here: capture continues and serializes mk as it then stands.
                if (!blnResult)
                {
                    logger.Error("SystemParametersInfo SPI_GETMOUSEKEYS ERROR!");
                }

                // Newtonsoft writes the public fields by name, so Apply can read all seven members
                // back into the same struct.
                string mkString = JsonConvert.SerializeObject(mk);
                // GetSystemMetrics returns nonzero when the buttons are swapped; the int is stored
                // as its decimal text, such as "0" or "1".
                settings.Add(MouseConfig.XmlElementAttributeButtonSwapped, MouseConfig.GetSystemMetrics(MouseConfig.GetButtonSwappedAction).ToString());
                Logger.Info(FormatMessage("Button swapped value captured."));
                settings.Add(MouseConfig.XmlElementAttributeMouseKeys, mkString);
                Logger.Info(FormatMessage("Mouse Keys value captured."));
                // Completed is raised only after the file is written, so a save failure reports
                // Failed alone.
                OnProgressUpdated(MouseConfig.ModuleId, 90);

                // The file name is fixed, so capturing twice into one folder targets the same
                // mouse.xml.
                XmlHelper.SaveSettingsIntoXmlFile(settings,
                    MouseConfig.ModuleId,
                    MouseConfig.ModuleName,
                    Path.Combine(savePath, MouseConfig.ModuleXmlFileName),
                    OnAESCBCEncrypt);
                OnStatusUpdated(MouseConfig.ModuleId, MigrationStatus.Completed, 0, null);
                OnProgressUpdated(MouseConfig.ModuleId, 100);
                Logger.Info(FormatMessage("Capture successfully."));
            }
            catch (Exception ex)
            {
                OnStatusUpdated(MouseConfig.ModuleId, MigrationStatus.Failed, -1, null);
                LogHelper.LogError(LogHelper.Logger, "Capture failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Writes the button swap before Mouse Keys, so if the second write fails the first stays
        /// applied while the module reports Failed.
        /// </summary>
        public override void Apply(string savePath, string configFilePath)
        {
            try
            {
                Logger.Info(FormatMessage("Apply enter."));
                OnStatusUpdated(MouseConfig.ModuleId, MigrationStatus.Processing, 0, null);
                OnProgressUpdated(MouseConfig.ModuleId, 0);

                // A missing file fails before any system setting is touched.
                if (!CoreLongPathHelper.Instance.FileExists(configFilePath))
                {
                    throw new Exception("configFilePath is invalid.");
                }

                IDictionary<string, string> settings = XmlHelper.LoadSettingsFromXmlFile(configFilePath, OnAESCBCEncrypt, OnAESCBCDecrypt);
                if (settings == null || settings.Count <= 0)
                {
                    throw new Exception("settings is null or empty.");
                }

                // Completed is raised only after every setting has been written; a later failure
                // reports Failed alone.
                OnProgressUpdated(MouseConfig.ModuleId, 10);

                // A missing key throws KeyNotFoundException, and text such as "-1" or "abc" throws
                // OverflowException or FormatException; each lands in the catch as Failed. For
                // SPI_SETMOUSEBUTTONSWAP the flag goes in uiParam, so "1" swaps and "0" restores.
                uint actionval = uint.Parse(settings[MouseConfig.XmlElementAttributeButtonSwapped]);
                // This action takes no buffer, so a zero pointer fills the pvParam slot of the
                // IntPtr overload.
                IntPtr zero = IntPtr.Zero;
                // Flag 1 only persists the change to the user profile, whereas the Mouse Keys call
                // passes 1|2 = 3 to also broadcast it.
                bool blnResult = MouseConfig.SystemParametersInfo(MouseConfig.SetButtonSwappedAction, actionval, ref zero, MouseConfig.WindowsInitiaValue);
                if (!blnResult)
                {
                    throw new Exception("Button swapped value apply failed.");
                }

                Logger.Info(FormatMessage("Button swapped value applied."));

                // cbSize comes from the stored JSON, while the size argument below is recomputed
                // from the struct layout.
                MouseConfig.MOUSEKEYS mk = JsonConvert.DeserializeObject<MouseConfig.MOUSEKEYS>(settings[MouseConfig.XmlElementAttributeMouseKeys]);
                uint size = (uint)Marshal.SizeOf(mk);
                // As with the button swap, a failure here is logged and sends the module to
                // Failed.
                blnResult = MouseConfig.SystemParametersInfo(MouseConfig.SPI_SETMOUSEKEYS, size, ref mk, MouseConfig.SPIF_UPDATEINIFILE | MouseConfig.SPIF_SENDCHANGE);
                if (!blnResult)
                {
                    logger.Error("SystemParametersInfo SPI_SETMOUSEKEYS ERROR!");
                    throw new Exception("Mouse keys value apply failed.");
                }

                OnStatusUpdated(MouseConfig.ModuleId, MigrationStatus.Completed, 0, null);
                OnProgressUpdated(MouseConfig.ModuleId, 100);
                Logger.Info(FormatMessage("Apply successfully."));
            }
            catch (Exception ex)
            {
                OnStatusUpdated(MouseConfig.ModuleId, MigrationStatus.Failed, -1, null);
                LogHelper.LogError(LogHelper.Logger, "Apply failed:{0}.", ex.Message);
            }
        }

        /// <summary>
        /// Empty: Capture and Apply run synchronously with no point at which to stop.
        /// </summary>
        public override void Abort()
        {
        }
        #endregion

        /// <summary>
        /// For example, "Capture enter." becomes "DataMigration.OSSettings.MMouse: Capture enter.".
        /// </summary>
        private string FormatMessage(string message)
        {
            return string.Format("{0}: {1}", GetType().FullName, message);
        }

        /// <summary>
        /// Copies the delegate first, so a subscriber removed between the null check and the call
        /// cannot cause a NullReferenceException; with no subscriber the update is dropped.
        /// </summary>
        private void OnStatusUpdated(string mid, MigrationStatus status, int errorCode, string message, int userData = 0)
        {
            var handler = OnStatus;
            if (handler != null)
            {
                handler(mid, status, errorCode, message, userData);
            }
        }

        /// <summary>
        /// Same local-copy pattern as OnStatusUpdated; progress values used are 0, 10, 90 and 100.
        /// </summary>
        private void OnProgressUpdated(string mid, int progress)
        {
            var handler = OnProgress;
            if (handler != null)
            {
                handler(mid, progress);
            }
        }
    }

    /// <summary>
    /// Constants are exposed as get-only properties returning literals, shared by Capture and Apply
    /// so both sides agree on keys and file name.
    /// </summary>
    internal class MouseConfig
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetSystemMetrics(int index);

        /// <summary>
        /// Both overloads bind the same entry point: the IntPtr one serves actions without a
        /// struct, the MOUSEKEYS one marshals the struct in and out by reference.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref IntPtr pParam, uint winIni);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref MOUSEKEYS pvParam, uint winIni);


        /// <summary>
        /// Sequential layout keeps the seven ints in declaration order, matching the native struct
        /// the call reads and fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MOUSEKEYS
        {
            public int cbSize;      //cbSize 设置该结构的大小
            public int dwFlags;     //dwFlags 定义各种控制标志
            public int iMaxSpeed;    //iMaxSpeed 设置光标的最大移动速度。该参数满足10到160之间的值
            public int iTimeToMaxSpeed; //iTimeToMaxSpeed 从开始按键到光标达到最大速度所经时间。
            public int iCtrlSpeed;   //指定CTRL组合键的速度级别
            public int dwReserved1;  //dwReserved1 保留字段。必须为0
            public int dwReserved2;  //dwReserved2 保留字段。必须为0
        }

        public static string ModuleId
        {
            get
            {
                return "MMouse";
            }
        }

        public static string ModuleName
        {
            get
            {
                return "Mouse";
            }
        }

        public static string ModuleXmlFileName
        {
            get
            {
                return "mouse.xml";
            }
        }

        /// <summary>
        /// These two keys are the only entries written and read; renaming either stops Apply from
        /// finding them in files already captured.
        /// </summary>
        public static string XmlElementAttributeButtonSwapped
        {
            get
            {
                return "buttonSwapped";
            }
        }
        public static string XmlElementAttributeMouseKeys
        {
            get
            {
                return "MouseKeys";
            }
        }

        public static int GetButtonSwappedAction
        {
            get
            {
                return 23; //SM_SWAPBUTTON
            }
        }

        public static uint SetButtonSwappedAction
        {
            get
            {
                return 33; //SPI_SETMOUSEBUTTONSWAP
            }
        }

        /// <summary>
        /// Same value as SPIF_UPDATEINIFILE; used only by the button-swap write.
        /// </summary>
        public static uint WindowsInitiaValue
        {
            get
            {
                return 1; //SPIF_UPDATEINIFILE
            }
        }

        /// <summary>
        /// Combined with SPIF_SENDCHANGE as 1|2 = 3 for both Mouse Keys calls.
        /// </summary>
        public static uint SPIF_UPDATEINIFILE
        {
            get
            {
                return 1;
            }
        }

        public static uint SPIF_SENDCHANGE
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Capture reads with this action and Apply writes with the matching SET action below.
        /// </summary>
        public static uint SPI_GETMOUSEKEYS
        {
            get
            {
                return 54;
            }
        }

        public static uint SPI_SETMOUSEKEYS
        {
            get
            {
                return 55;
            }
        }
    }
}
