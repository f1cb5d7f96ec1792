/*
 * Names each navigation bar step of four flows (new PC, old PC, USB backup and USB restore),
 * numbered consecutively from zero.
 */
using System.Windows;
using System.Windows.Controls;
using DataMigration.Properties;

namespace DataMigration.Pages.UserControls
{
    public enum NavigationBarType
    {
        NewPCStep1 = 0,
        NewPCStep2,
        NewPCStep3,
        NewPCStep4,

        OldPCStep1,
        OldPCStep2,
        OldPCStep3,

        USBBackupStep1,
        USBBackupStep2,
        USBBackupStep3,

        USBRestoreStep1,
        USBRestoreStep2
    }
}
