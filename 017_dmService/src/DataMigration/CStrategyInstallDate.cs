/*
 * Picks restore mode when the OS was installed within the last 20 days and backup mode otherwise.
 * The install time comes from the InstallDate registry value, read from the 32-bit view with the
 * 64-bit view as fallback, and counted as seconds since the Unix epoch.
 */
using Microsoft.Win32;
using System;

namespace DataMigration
{
    internal static class RegHive
    {
        public static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002u;
        public static UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001u;
    }

    public class CStrategyInstallDate : IStrategyMigrateMode
    {
        private const string kCurrentVersionKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        private const string kInsallDateSubKey = "InstallDate";

        private TimeSpan TimeSpanBaseDiffInstallOSBetweenCurTime = new TimeSpan(20, 0, 0, 0);
        public MIGRATE_MODE GetResult()
        {
            MIGRATE_MODE migrateMode = MIGRATE_MODE.kMigrateModeRestore;
            try
            {
                // Example: an install 30 days ago gives a 30-day span, which exceeds 20, so
                // backup. An install 5 days ago stays restore. A failed read returns the current
                // time, a span near zero, so restore.
                if (new TimeSpan(DateTime.Now.Ticks - GetInstallOSTime().Ticks) > TimeSpanBaseDiffInstallOSBetweenCurTime)
                {
                    migrateMode = MIGRATE_MODE.kMigrateModeBackup;
                }
            }
            catch (Exception)
            {
            }
            return migrateMode;
        }

        private DateTime GetInstallOSTime()
        {
            DateTime installDateTime = DateTime.Now;
            long installDateSec = 0;
            try
            {
                byte[] keyvData = new byte[1024];
                keyvData = RegistryWOW6432.GetRegKey32AsByteArray(RegHive.HKEY_LOCAL_MACHINE, kCurrentVersionKey, kInsallDateSubKey);
                // A null result or a zero first byte counts as missing in the 32-bit view.
                if(keyvData == null || keyvData[0] == 0)
                {
                    keyvData = RegistryWOW6432.GetRegKey64AsByteArray(RegHive.HKEY_LOCAL_MACHINE, kCurrentVersionKey, kInsallDateSubKey);
                }
                // Reads the first four bytes as an Int32. A null or too-short array throws, and
                // the catch then returns the current time.
                installDateSec = BitConverter.ToInt32(keyvData, 0);
                if(installDateSec > 0)
                {
                    // Seconds times 10,000,000 gives 100-nanosecond ticks, so 86,400 seconds adds
                    // one day to the epoch.
                    TimeSpan timeSpan = TimeSpan.FromTicks(installDateSec * 10000000);
                    DateTime dateTime = new DateTime(1970, 1, 1);
                    installDateTime = dateTime.Add(timeSpan);           
                    // The epoch value has unspecified kind, which ToLocalTime treats as UTC.
                    installDateTime = installDateTime.ToLocalTime();
                }
            }
            catch(Exception)
            {
            }
            return installDateTime;
        }
    }
}
