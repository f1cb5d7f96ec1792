/*
 * Wraps PowerPlanHelper behind one lazily created shared instance so callers can read and write
 * settings of power schemes, looked up by GUID or friendly name. Each read method first fetches
 * the active scheme's GUID and then reads one AC or DC value from it, but the failure handling
 * differs by kind: brightness reads return -1, display power-off reads throw, and S3 reads return
 * 0. Lookups rebuild the full scheme list on every call. Writes go through
 * SetPowerSchemeSettingsByGuid, which applies six values in a fixed order and stops at the first
 * failure.
 */
using System;
using Utilities;
using System.Collections.Generic;
using NLog;

namespace MPowerPlan.PowerPlan
{
    class PowerPlanManager
    {
        /// <summary>
        /// Stays null until Instance is first read, then holds the one object that Instance hands
        /// out.
        /// </summary>
        private static PowerPlanManager _instance;
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();               //自带的log日志功能
        /// <summary>
        /// Used only to serialize creation in Instance; the read methods take no lock.
        /// </summary>
        private static readonly object _instance_lock = new object();

        public static PowerPlanManager Instance //外界使用的接口
        {
            get
            {
                // Double-checked: once the instance exists this outer test skips the lock, and the
                // inner test stops two threads that both saw null from each building an instance.
                if (_instance == null)  //加锁，需要保证线程安全
                {
                    lock (_instance_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PowerPlanManager(); //构造
                        }
                    }
                }
                return _instance;
            }
        }

        public string GetActivePowerPlanName()  //获取当前电源名称
        {
            return PowerPlanHelper.GetCurrentPowerSchemeName();
        }

        public Guid GetActiveSchemeGuid()   //调用比较底层的函数实现获取当前电源guid
        {
            return PowerPlanHelper.GetActiveScheme();
        }

        public int ReadActivePowerPlanBrightnessAC()    //获取当前电源亮度设置，ac、dc分别获取
        {
            Logger.Info("ReadActivePowerPlanBrightnessAC start");
            // Runs outside the try, so an exception while getting the active scheme reaches the
            // caller instead of becoming -1.
            Guid guid = PowerPlanHelper.GetActiveScheme();
            uint value = 0;
            bool succeeded = false;
            try
            {
                succeeded = PowerPlanHelper.ReadDisplayBrightness(guid, PowerPlanHelper.READ_POWER_TYPE.ACONLY_R, out value);
            }
            catch (Exception)
            {
                Logger.Info("ReadActivePowerPlanBrightnessAC exception");
            }

            if (succeeded)
            {
                Logger.Info("ReadActivePowerPlanBrightnessAC end, " + value);
                return (int)value;
            }
            Logger.Info("ReadActivePowerPlanBrightnessAC end, " + value);
            // -1 means the read failed or threw, so callers must check for it before using the
            // value as a brightness.
            return -1;
        }

        /// <summary>
        /// Same flow as the AC version, reading the DC value; failure also gives -1.
        /// </summary>
        public int ReadActivePowerPlanBrightnessDC()
        {
            Logger.Info("ReadActivePowerPlanBrightnessDC start");
            Guid guid = PowerPlanHelper.GetActiveScheme();
            uint value = 0;
            bool succeeded = false;
            try
            {
                succeeded = PowerPlanHelper.ReadDisplayBrightness(guid, PowerPlanHelper.READ_POWER_TYPE.DCONLY_R, out value);
            }
            catch (Exception)
            {
                Logger.Info("ReadActivePowerPlanBrightnessDC exception");
            }

            if (succeeded)
            {
                Logger.Info("ReadActivePowerPlanBrightnessDC end, " + value);
                return (int)value;
            }
            Logger.Info("ReadActivePowerPlanBrightnessDC end, " + value);
            return -1;
        }

        /// <summary>
        /// Unlike the brightness reads, failures here never return a sentinel: a helper exception
        /// is rethrown, and a false result becomes an exception.
        /// </summary>
        public uint ReadActiveDisplayPowerOffTimeAC()
        {
            Logger.Info("ReadActiveDisplayPowerOffTimeAC start");
            Guid guid = PowerPlanHelper.GetActiveScheme();
            uint result = 0;
            bool succeeded = false;
            try
            {
                succeeded = PowerPlanHelper.ReadDisplayPowerOffTime(guid, out result, PowerPlanHelper.READ_POWER_TYPE.ACONLY_R);
            }
            catch (Exception)
            {
                Logger.Info("ReadActiveDisplayPowerOffTimeAC exception");
                // A bare throw keeps the original stack trace after logging.
                throw;
            }

            if (succeeded)
            {
                Logger.Info("ReadActiveDisplayPowerOffTimeAC end, " + result);
                return result;
            }
            Logger.Info("ReadActiveDisplayPowerOffTimeAC end, " + result);
            // A false result from the helper becomes an InvalidOperationException, so any value
            // this method returns came from a successful read.
            throw new InvalidOperationException("ReadActiveDisplayPowerOffTimeAC failed");
        }

        /// <summary>
        /// DC twin of the AC display power-off read, with the same rethrow and exception-on-false
        /// rules.
        /// </summary>
        public uint ReadActiveDisplayPowerOffTimeDC()
        {
            Logger.Info("ReadActiveDisplayPowerOffTimeDC start");
            Guid guid = PowerPlanHelper.GetActiveScheme();
            uint result = 0u;
            bool succeeded = false;
            try
            {
                succeeded = PowerPlanHelper.ReadDisplayPowerOffTime(guid, out result, PowerPlanHelper.READ_POWER_TYPE.DCONLY_R);
            }
            catch (Exception)
            {
                Logger.Info("ReadActiveDisplayPowerOffTimeDC exception");
                throw;
            }

            if (succeeded)
            {
                Logger.Info("ReadActiveDisplayPowerOffTimeDC end, " + result);
                return result;
            }
            Logger.Info("ReadActiveDisplayPowerOffTimeDC end, " + result);
            throw new InvalidOperationException("ReadActiveDisplayPowerOffTimeDC failed");
        }

        /// <summary>
        /// Rethrows helper exceptions like the display-off reads, but a false result returns 0
        /// instead of throwing.
        /// </summary>
        public uint ReadActiveSystemS3TimeAC()
        {
            Logger.Info("ReadActiveSystemS3TimeAC start");
            Guid guid = PowerPlanHelper.GetActiveScheme();
            uint result = 0;
            bool succeeded = false;
            try
            {
                succeeded = PowerPlanHelper.ReadSystemS3Time(guid, out result, PowerPlanHelper.READ_POWER_TYPE.ACONLY_R);
            }
            catch (Exception)
            {
                Logger.Info("ReadActiveSystemS3TimeAC exception");
                throw;
            }

            if (succeeded)
            {
                Logger.Info("ReadActiveSystemS3TimeAC end, " + result);
                return result;
            }
            Logger.Info("ReadActiveSystemS3TimeAC end, " + result);
            // A failed read and a stored value of 0 both come back as 0, so callers cannot tell
            // them apart.
            return 0u;
        }

        /// <summary>
        /// DC twin of the AC S3 read, with the same rule that a false result returns 0.
        /// </summary>
        public uint ReadActiveSystemS3TimeDC()
        {
            Logger.Info("ReadActiveSystemS3TimeDC start");
            Guid guid = PowerPlanHelper.GetActiveScheme();
            uint result = 0;
            bool succeeded = false;
            try
            {
                succeeded = PowerPlanHelper.ReadSystemS3Time(guid, out result, PowerPlanHelper.READ_POWER_TYPE.DCONLY_R);
            }
            catch (Exception)
            {
                Logger.Info("ReadActiveSystemS3TimeDC exception");
                throw;
            }

            if (succeeded)
            {
                Logger.Info("ReadActiveSystemS3TimeDC end, " + result);
                return result;
            }
            Logger.Info("ReadActiveSystemS3TimeDC end, " + result);
            return 0u;
        }

        /// <summary>
        /// Fetches every scheme on each call and returns the first one whose guid matches.
        /// </summary>
        public bool GetPowerSchemeByGuid(Guid guid, out PowerScheme scheme)
        {
            List<PowerScheme> list = PowerPlanHelper.FindAllPowerScheme();
            // The out parameter must be set on every path, so a default PowerScheme is what
            // callers receive when false is returned.
            scheme = new PowerScheme();
            foreach (PowerScheme item in list)
            {
                if (item.guid == guid)
                {
                    scheme = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the string == operator, an ordinal, case-sensitive match; if two schemes share a
        /// name, the one earlier in the list wins.
        /// </summary>
        public bool GetPowerSchemeByFriendlyName(string name, out PowerScheme scheme)
        {
            List<PowerScheme> list = PowerPlanHelper.FindAllPowerScheme();
            scheme = new PowerScheme();
            foreach (PowerScheme item in list)
            {
                if (item.friendlyName == name)
                {
                    scheme = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes brightness, display power-off and S3 time, AC before DC, each only if every
        /// earlier write succeeded. Nothing is rolled back: if the DC display power-off write
        /// fails, both brightness values and the AC power-off time are already written, the S3
        /// times are untouched, and the method returns false.
        /// </summary>
        public bool SetPowerSchemeSettingsByGuid(Guid guid, PowerSchemeSettings settings)
        {
            bool succeeded = false;
            succeeded = PowerPlanHelper.WriteDisplayBrightness(guid, PowerPlanHelper.WRITE_POWER_TYPE.ACONLY_W, (int)settings.BrightnessAC);
            if (succeeded)
            {
                succeeded = PowerPlanHelper.WriteDisplayBrightness(guid, PowerPlanHelper.WRITE_POWER_TYPE.DCONLY_W, (int)settings.BrightnessDC);
            }
            if (succeeded)
            {
                succeeded = PowerPlanHelper.WriteDisplayPowerOffTime(guid, settings.DisplayPowerOffTimeAC, PowerPlanHelper.WRITE_POWER_TYPE.ACONLY_W);
            }
            if (succeeded)
            {
                succeeded = PowerPlanHelper.WriteDisplayPowerOffTime(guid, settings.DisplayPowerOffTimeDC, PowerPlanHelper.WRITE_POWER_TYPE.DCONLY_W);
            }
            if (succeeded)
            {
                succeeded = PowerPlanHelper.WriteSystemS3Time(guid, settings.SystemS3TimeAC, PowerPlanHelper.WRITE_POWER_TYPE.ACONLY_W);
            }
            if (succeeded)
            {
                succeeded = PowerPlanHelper.WriteSystemS3Time(guid, settings.SystemS3TimeDC, PowerPlanHelper.WRITE_POWER_TYPE.DCONLY_W);
            }
            return succeeded;
        }

        public Guid CreateNewPowerScheme()
        {
            // The new scheme is based on whichever scheme is active at call time; the returned
            // GUID is not made active here, so use SetActivePowerScheme for that.
            return PowerPlanHelper.CreateNewPowerPolicyByExistedProfile(PowerPlanHelper.GetActiveScheme());
        }

        /// <summary>
        /// Passes the result straight through from the helper; no logging or exception handling
        /// here.
        /// </summary>
        public bool SetActivePowerScheme(Guid guid)
        {
            return PowerPlanHelper.SetActivePowerScheme(guid);
        }

        /// <summary>
        /// Renames a scheme by GUID; afterwards GetPowerSchemeByFriendlyName must be called with
        /// the new name.
        /// </summary>
        public bool WriteSchemeFriendlyName(Guid guid, string name)
        {
            return PowerPlanHelper.WriteSchemeFriendlyName(guid, name);
        }
    }
}
