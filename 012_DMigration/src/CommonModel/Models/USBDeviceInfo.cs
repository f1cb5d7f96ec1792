/*
 * Takes a one-time snapshot of a drive's size, free space, name, label and root directory, tagged
 * with a guid chosen by the caller. FromDriveInfo reads these values once, so later changes on the
 * drive are not reflected in the object.
 */
using System;
using System.IO;
using CommonModel.Models;

namespace CommonModel.Models
{
    public class USBDeviceInfo
    {
        public long TotalSize { get; set; }
        public long TotalFreeSpace { get; set; }
        public string Name { get; set; }
        public string VolumeLabel { get; set; }
        public string Guid { get; set; }
        public DirectoryInfo RootDirectory { get; set; }

        public static USBDeviceInfo FromDriveInfo(DriveInfo drive_info, string guid)
        {
            // Null arguments throw an exception, while a failure reading the drive returns null.
            // Callers must handle both outcomes.
            if (drive_info == null || guid == null)
            {
                throw new ArgumentNullException();
            }

            // DriveInfo properties such as TotalSize and VolumeLabel throw when the drive is not
            // ready or has been removed. Any such exception yields null instead of a partly filled
            // object.
            try
            {
                return new USBDeviceInfo
                {
                    TotalSize = drive_info.TotalSize,
                    TotalFreeSpace = drive_info.TotalFreeSpace,
                    Name = drive_info.Name,
                    VolumeLabel = drive_info.VolumeLabel,
                    RootDirectory = drive_info.RootDirectory,
                    Guid = guid,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
