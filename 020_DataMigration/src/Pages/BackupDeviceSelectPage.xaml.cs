/*
 * USB backup: the user picks the USB drive to back up to. The list comes from USBDeviceMonitor
 * (the service's drive list); the choice goes to the service as Data_Select_USB_Device with the
 * drive's guid, and Next moves on to the file choice.
 */
using CommonModel.Models;
using DataMigration.Model;
using DataMigration.ViewModel.USB;
using DMigration.NamedPipeProtocol;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    /// <summary>
    /// BackupDeviceSelectPage.xaml 的交互逻辑
    /// </summary>
    public partial class BackupDeviceSelectPage : PageBase
    {
        public BackupDeviceSelectPage()
        {
            InitializeComponent();
        }

        /// <summary>The drive chosen for the backup; null until one is picked.</summary>
        public USBDeviceInfo SelectedDevice { get; private set; }

        public override void ShowPage()
        {
            MetricsData.Instance.Send("Pages.BackupDeviceSelectPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "BackupDeviceSelectPage_Show");
            USBDeviceMonitor.Instance.USBListUpdateEvent += OnUSBListUpdated;
            USBDeviceMonitor.Instance.Init();
            ShowDevices();
            base.ShowPage();
        }

        public override void HidePage()
        {
            USBDeviceMonitor.Instance.USBListUpdateEvent -= OnUSBListUpdated;
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "BackupDeviceSelectPage_Hide");
            base.HidePage();
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.BackupDeviceSelectPage", "Backup");
            base.ClosePage();
        }

        private void OnUSBListUpdated()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ShowDevices));
        }

        /// <summary>Refills the list and keeps the chosen drive selected while it is still plugged in.</summary>
        private void ShowDevices()
        {
            var devices = USBDeviceMonitor.Instance.USBList;
            string selectedGuid = SelectedDevice?.Guid;
            DeviceListView.ItemsSource = devices;
            bool any = devices != null && devices.Count > 0;
            NoDeviceText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;

            SelectedDevice = null;
            if (any)
            {
                foreach (USBDeviceInfo device in devices)
                {
                    if (device.Guid == selectedGuid || devices.Count == 1)
                    {
                        DeviceListView.SelectedItem = device;
                        SelectedDevice = device;
                        break;
                    }
                }
            }
            btnNext.IsEnabled = SelectedDevice != null;
        }

        private void DeviceListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedDevice = DeviceListView.SelectedItem as USBDeviceInfo;
            btnNext.IsEnabled = SelectedDevice != null;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice == null)
                return;

            MetricsData.Instance.Send("Features.BackupDeviceSelectPage.NextButton", "Pages.BackupDeviceSelectPage", "Backup");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_Select_USB_Device, SelectedDevice.Guid);
            NextPage();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            PrePage();
        }
    }
}
