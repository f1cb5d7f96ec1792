/*
 * Looks up a running process's executable path through a WMI query on Win32_Process, returning an
 * empty string when the lookup fails.
 */
using System;
using System.Management;
using System.Linq;
using DataMigration.Utilities;

namespace MigrationPipe
{
    public class ProcessHelper
    {
        public static string getFullNameByPid(uint processId)
        {
            string execPath = "";
            try
            {
                string strQuery = "SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
                using (var searcher = new ManagementObjectSearcher(strQuery))
                using (var results = searcher.Get())
                {
                    // First throws when no process has this id, and a null ExecutablePath makes
                    // ToString throw; both are caught and logged below.
                    execPath = results.Cast<ManagementObject>()
                        .Select(mo => mo["ExecutablePath"])
                        .First().ToString();
                }
            }
            catch(System.Exception ex)
            {
                LogHelper.Logger.Error("Get process path failed: {0}", ex.Message);
            }
            return execPath;
        }
    }
}
