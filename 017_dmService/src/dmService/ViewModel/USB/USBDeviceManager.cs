/*
 * Keeps the current set of USB-eligible drives, each keyed by a GUID string, and tells listeners
 * when the set changes. UpdateUSBList rebuilds the set from ready removable drives plus fixed
 * drives that SpaceChecker lists. When a drive's name matches an existing entry its GUID is
 * reused, so IDs stay the same across refreshes. The method then raises USBDevicesUpdateEvent and
 * sends the list over the named pipe. All reads and writes of the dictionary take one shared lock,
 * and lookups by GUID or name read the latest snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using CommonModel.Models;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Helper;

namespace dmService.ViewModel.USB
{
    public class USBDeviceManager
    {
        private static USBDeviceManager _instance;

        private static readonly object _instance_lock = new object();

        /// <summary>
        /// Double-checked lock: the unlocked null test avoids locking on every read, and the second
        /// test inside the lock stops two racing threads from both creating an instance.
        /// </summary>
        public static USBDeviceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instance_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new USBDeviceManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Maps each device's GUID to its info; every full refresh replaces it with a new
        /// dictionary instead of editing it in place.
        /// </summary>
        private Dictionary<string, USBDeviceInfo> usb_devices = new Dictionary<string, USBDeviceInfo>();

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly object _lock = new object();

        public List<USBDeviceInfo> USBList
        {
            get
            {
                lock (_lock)
                {
                    // Returns a new list of the values, so callers can enumerate it without
                    // holding the lock.
                    return usb_devices.Values.ToList();
                }
            }
        }

        // events
        public event Action USBDevicesUpdateEvent;

        /// <summary>
        /// 更新设备列表
        /// </summary>
        private void UpdateDeviceList()
        {
            lock (_lock)
            {
                // Null here means the drive query failed; the loop is skipped and the device set
                // becomes empty.
                List<DriveInfo> driveList = this.GetAvailableDriveList();
                Dictionary<string, USBDeviceInfo> dic = new Dictionary<string, USBDeviceInfo>();
                if (driveList != null)
                {
                    foreach (DriveInfo drive in driveList)
                    {
                        bool exist = false;
                        string Guid = string.Empty;

                        // Matches by drive name, e.g. "E:\", so a drive that is still plugged in
                        // keeps its GUID and a newly seen name gets a fresh one. Drives missing
                        // from driveList drop out because only dic is kept.
                        foreach (var old_dev in usb_devices)
                        {
                            try
                            {
                                if (old_dev.Value.Name == drive.Name)
                                {
                                    Guid = old_dev.Key;
                                    exist = true;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (!exist)
                        {
                            Guid = System.Guid.NewGuid().ToString();
                        }

                        var dev = USBDeviceInfo.FromDriveInfo(drive, Guid);
                        // Drives for which FromDriveInfo returns null are left out of the new set.
                        if(dev != null)
                            dic[Guid] = dev;
                    }
                }
                usb_devices = dic;
            }

            // send event that update usb device completed
            if (USBDevicesUpdateEvent != null)
                USBDevicesUpdateEvent();
        }

        // events
        public event Action<USBDeviceInfo> SelectUSBDeviceEvent;

        /// <summary>
        /// 更新USB列表
        /// </summary>
        public void UpdateUSBList()
        {
            this.UpdateDeviceList();

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.UpdateUSBList, JsonHelper.ToJson(USBList), null);
        }

        /// <summary>
        /// Refreshes the entry, then reads it back under the lock, which gives null when the device
        /// is gone.
        /// </summary>
        public USBDeviceInfo RefreshUSBInfoByGuid(string guid)
        {
            this.UpdateDeviceInfo(guid);
            return this.GetUSBDevice(guid);
        }

        /// <summary>
        /// Re-reads one device from its drive name. If FromDriveInfo now returns null the entry is
        /// removed. An unknown GUID makes the dictionary lookup throw, and the method returns null.
        /// </summary>
        private USBDeviceInfo UpdateDeviceInfo(string guid)
        {
            lock (_lock)
            {
                if (guid != null)
                {
                    try
                    {
                        USBDeviceInfo dev = usb_devices[guid];
                        USBDeviceInfo new_dev = USBDeviceInfo.FromDriveInfo(new DriveInfo(dev.Name), dev.Guid);
                        if (new_dev != null)
                        {
                            usb_devices[guid] = new_dev;
                        }
                        else
                        {
                            usb_devices.Remove(guid);
                        }
                        return new_dev;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                return null;
            }
        }

        public USBDeviceInfo GetUSBDevice(string guid)
        {
            lock (_lock)
            {
                if (usb_devices.ContainsKey(guid))
                    return usb_devices[guid];
                else
                    return null;
            }
        }

        /// <summary>
        /// Linear search by drive name; returns the first match, or null when nothing matches or
        /// the name is null or empty.
        /// </summary>
        public USBDeviceInfo GetUSBDeviceByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (_lock)
            {
                foreach (USBDeviceInfo dev in usb_devices.Values)
                {
                    if (dev.Name == name)
                    {
                        return dev;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Null devices are ignored; otherwise subscribers receive the device synchronously on the
        /// caller's thread.
        /// </summary>
        public void SelectUSBDevice(USBDeviceInfo device)
        {
            if (device != null)
            {
                if (this.SelectUSBDeviceEvent != null)
                    this.SelectUSBDeviceEvent(device);
            }
        }

        private List<DriveInfo> GetAvailableDriveList()
        {
            try
            {
                List<DriveInfo> listValid = new List<DriveInfo>();
                List<string> listDiskPath = SpaceChecker.Instance.GetListDisk();
                foreach (DriveInfo info2 in DriveInfo.GetDrives())
                {
                    if (info2.IsReady)
                    {
                        // Keeps ready drives that are removable, and fixed drives whose name
                        // without the trailing backslash (e.g. "E:\" becomes "E:") appears in
                        // SpaceChecker's disk list.
                        if ((info2.DriveType == DriveType.Removable) || ((info2.DriveType == DriveType.Fixed) && listDiskPath.Contains(info2.Name.TrimEnd(new char[] { '\\' }))))
                        {
                            listValid.Add(info2);
                        }
                    }
                }
                return listValid;
            }
            catch (Exception exception)
            {
                // Any failure while enumerating drives is logged and reported as null, not as a
                // partial list.
                USBDeviceManager.Logger.Error("Get drive list exception : {0}", exception.Message);
                return null;
            }
        }
    }
}
