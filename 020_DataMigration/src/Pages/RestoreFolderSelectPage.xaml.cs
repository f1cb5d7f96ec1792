using CommonModel.Models;
using DataMigration.Model;
using DataMigration.Pages.Comm;
using DataMigration.Pages.UserControls;
using DataMigration.Properties;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DataMigration.ViewModel.USB;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DataMigration.Pages
{
    public partial class RestoreFolderSelectPage : PageBase, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private bool _folders_inited = false;
        private LoadingDlg waitingDlg;
        private RestoreFoldersSelectViewModel restoreSelectVM = RestoreFoldersSelectViewModel.GetInstance();
        private CheckRestoreSpaceViewModel checkRestoreSpaceVM = CheckRestoreSpaceViewModel.GetInstance();

        public RestoreFolderSelectPage()
        {
            InitializeComponent();
            FolderListView.Loaded += (s, e) =>
            {
                if (FolderListView.Visibility == Visibility.Visible)
                {
                    SetNoBackupInfo();
                }
            };

            USBDeviceMonitor.Instance.USBListUpdateEvent += Instance_USBListUpdateEvent;
        }

        private void Instance_USBListUpdateEvent()
        {
            Dispatcher.Invoke(
                new Action(() =>
                {
                    FolderListView.UpdateLayout();
                    SetNoBackupInfo();
                }),
                DispatcherPriority.ApplicationIdle);
        }

        private void SetNoBackupInfo()
        {
            try
            {
                for (int i = 0; i < FolderListView.Items.Count; i++)
                {
                    ContentPresenter presenter =
                        (ContentPresenter)FolderListView.ItemContainerGenerator.ContainerFromIndex(i);
                    if (presenter != null)
                    {
                        TextBlock tb = presenter.ContentTemplate.FindName("Text_NoBackupInfo", presenter) as TextBlock;
                        if (tb == null)
                        {
                            return;
                        }

                        string[] strs = Properties.Resources.USB_NoBackupInfo.Split(new string[] { "{0}" },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (strs == null || strs.Length != 2)
                        {
                            return;
                        }

                        tb.Inlines.Clear();
                        tb.Inlines.Add(strs[0]);
                        Hyperlink hyperlink = new Hyperlink();
                        string hyperlink_text = Properties.Resources.LmaURL;
                        AutomationProperties.SetName(hyperlink, hyperlink_text);
                        hyperlink.Inlines.Add(hyperlink_text);
                        hyperlink.Click += LinkClick;
                        tb.Inlines.Add(hyperlink);
                        tb.Inlines.Add(strs[1]);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void PreSelectFolder()
        {
            if (!_folders_inited)
            {
                Dispatcher.Invoke(
                    new Action(() =>
                    {
                        SelectFolder(restoreSelectVM.RestoreFolders.GetLatestCompletelyBackupFolder());
                    }),
                    DispatcherPriority.ApplicationIdle);
                _folders_inited = true;
            }
        }

        public override void ShowPage()
        {
            MetricsData.Instance.Send("Pages.RestoreFolderSelectPage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.SyncPageName, PagesName.RestoreFolderSelectPage);

            if (PublicData.Instance.unfinishedUSBTransferSession != null)
            {
                PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.USBTaskTransferType, PublicData.Instance.unfinishedUSBTransferSession);
                NextPage();
                return;
            }
            _folders_inited = false;
            checkRestoreSpaceVM.SpaceCheckedEvent += OnFreeSpaceChecked;
            checkRestoreSpaceVM.SpaceCheckedEventBeforeMigrate += OnFreeSpaceCheckedBeforeMigrate;
            restoreSelectVM.RestoreFoldersUpdateEvent += PreSelectFolder;
            restoreSelectVM.RestoreFoldersUpdateNotifiedEvent += ResetSelectedFolder;

            restoreSelectVM.InitCommand?.Execute(null);
            checkRestoreSpaceVM.InitCommand?.Execute(null);

            base.ShowPage();
        }

        public override void HidePage()
        {
            if (PublicData.Instance.unfinishedUSBTransferSession != null)
            {
                return;
            }

            restoreSelectVM.RestoreFoldersUpdateEvent -= PreSelectFolder;
            restoreSelectVM.RestoreFoldersUpdateNotifiedEvent -= ResetSelectedFolder;
            checkRestoreSpaceVM.SpaceCheckedEvent -= OnFreeSpaceChecked;
            checkRestoreSpaceVM.SpaceCheckedEventBeforeMigrate -= OnFreeSpaceCheckedBeforeMigrate;

            base.HidePage();
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.RestoreFolderSelectPage", "Restore");
            base.ClosePage();
        }

        private void OnUnfinishedUSBTaskFound(string taskPath)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new Action(() =>
                {
                    PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.USBTaskTransferType, PublicData.Instance.unfinishedUSBTransferSession);
                    NextPage();

                }));
        }

        private void BackButtonClick(object sender, RoutedEventArgs e)
        {
            PrePage();
        }

        private void MigrateButtonClick(object sender, RoutedEventArgs e)
        {
            MetricsData.Instance.Send("Features.RestoreFolderSelectPage.MigrateButton", "Pages.RestoreFolderSelectPage", "Restore");
            int driveCount = USBDeviceMonitor.Instance.USBList.Count();

            var data = new
            {
                DriveQuantity = driveCount,
                FolderSize = restoreSelectVM.SelectedFolder?.FileTotalSize + "B",
                FreeSpace = checkRestoreSpaceVM.TotalLocalFreeSize + "B"

            };
            string data2 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
            MetricsData.Instance.Send("RestoreInfo", "1", data2, "success");

            bool? decryptSuccess = true; //Every time recreate the decrtypt connection
            if (restoreSelectVM.SelectedFolder?.IsEncrypted == true)
            {
                PasswordDlg passwordDlg = new PasswordDlg(restoreSelectVM.SelectedFolder?.FolderName,
                    restoreSelectVM.SelectedFolder?.DriveName, restoreSelectVM.SelectedFolder?.Salt){ Owner = MainWindow };
                passwordDlg.ShowDialog();
                decryptSuccess = passwordDlg.DialogResult;
                if (decryptSuccess == false)
                {
                    string eventContent = MetricsData.Instance.GetEventContent(PublicData.Instance.USBEncrypt_EventName, 1.ToString(), string.Empty, PublicData.Instance.decrypt_failed_singleflow);
                    PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.MetricEvent, eventContent);
                }
            }
            else
            {
                PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.StartDecrypt, new EncryptKeyInfo() { Salt = string.Empty, Key = string.Empty });
            }

            if (decryptSuccess == true)
            {
                if (checkRestoreSpaceVM.CheckSpaceForBackupCommand != null)
                {
                    if (restoreSelectVM.SelectedFolder != null)
                    {
                        PublicData.Instance.IsEncryptedUSBTransfer = restoreSelectVM.SelectedFolder?.IsEncrypted == true ? true : false;
                    }
                    else
                    {
                        PublicData.Instance.IsEncryptedUSBTransfer = false;
                    }

                    checkRestoreSpaceVM.CheckSpaceForBackupCommand.Execute(restoreSelectVM.SelectedFolder);
                    ShowWaitingDlg(true);
                }
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                if (e.RemovedItems.Count > 0 && restoreSelectVM.SelectedFolder != null)
                {
                    foreach (object item in e.RemovedItems)
                    {
                        if (((MigrateFolder)item).Guid == restoreSelectVM.SelectedFolder.Guid)
                        {
                            OnFolderSelected(null);
                            return;
                        }
                    }
                }

                return;
            }

            ListBox list = sender as ListBox;
            if (list != null)
            {
                if (list.SelectedItem != null)
                {
                    var file = (MigrateFolder)list.SelectedItem;
                    OnFolderSelected(file);
                }
            }

            //cancel the select state of other usb device
            for (int i = 0; i < FolderListView.Items.Count; i++)
            {
                ContentPresenter presenter =
                    (ContentPresenter)FolderListView.ItemContainerGenerator.ContainerFromIndex(i);
                if (presenter != null)
                {
                    ListBox listBox =
                        (ListBox)presenter.ContentTemplate.FindName("FolderListBox", presenter);

                    if (listBox != list)
                        listBox.SelectedIndex = -1;
                }
            }
        }

        private void ResetSelectedFolder()
        {
            OnFolderSelected(null);
        }

        private void OnFolderSelected(MigrateFolder selected_folder)
        {
            if (selected_folder != null)
            {
                restoreSelectVM.SelectedFolder = selected_folder;
                checkRestoreSpaceVM.SelectedSize = selected_folder.FileTotalSize;
            }
            else
            {
                restoreSelectVM.SelectedFolder = selected_folder;
                checkRestoreSpaceVM.SelectedSize = 0;
            }

            checkRestoreSpaceVM.CompareSpaceForBackupCommand?.Execute(selected_folder);
        }

        private void SelectFolder(MigrateFolder target_folder)
        {
            if (target_folder == null)
            {
                return;
            }

            for (int i = 0; i < FolderListView.Items.Count; i++)
            {
                ContentPresenter presenter =
                    (ContentPresenter)FolderListView.ItemContainerGenerator.ContainerFromIndex(i);
                if (presenter != null)
                {
                    ListBox listBox =
                        (ListBox)presenter.ContentTemplate.FindName("FolderListBox", presenter);

                    int index = 0;
                    foreach (var item in listBox.Items)
                    {
                        if (target_folder.Guid == ((MigrateFolder)item).Guid)
                        {
                            listBox.SelectedIndex = index;
                            return;
                        }

                        index++;
                    }
                }
            }
        }

        private void LinkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = Properties.Resources.LmaURL;
                Process.Start(url);
            }
            catch (Exception)
            {
            }
        }

        private void OnFreeSpaceChecked(bool has_enough_space)
        {
            Dispatcher.Invoke(() =>
            {
                if (!has_enough_space)
                {
                    RestoreFolderSizeText.SetResourceReference(TextBlock.ForegroundProperty, "USBFileChoose_FileSizeRed");
                    PCMsgDlg dlg = new PCMsgDlg(Properties.Resources.NewPCFileChoose_SelectedFileNotEnoughSpace)
                    { Owner = MainWindow };
                    dlg.ShowDialog();
                }
                else
                {
                    RestoreFolderSizeText.SetResourceReference(TextBlock.ForegroundProperty, "USBFileChoose_FileSizeNormal");
                }
            });
        }

        private void ShowWaitingDlg(bool show)
        {
            if (show)
            {
                if (waitingDlg == null)
                {
                    waitingDlg = new LoadingDlg();
                    waitingDlg.Owner = MainWindow;
                    waitingDlg.ShowDialog();
                }
            }
            else
            {
                if (waitingDlg != null)
                {
                    waitingDlg.Close();
                    waitingDlg = null;
                }
            }
        }

        private void OnFreeSpaceCheckedBeforeMigrate(bool has_enough_space)
        {
            Dispatcher.Invoke(() =>
            {
                ShowWaitingDlg(false);
                checkRestoreSpaceVM.HasEnoughSpace = has_enough_space;

                if (has_enough_space)
                {
                    // start restore!
                    MigrateFolder condFolder = restoreSelectVM.SelectedFolder;
                    restoreSelectVM.SelectFolderCommand?.Execute(condFolder);

                    string eventContent = MetricsData.Instance.GetEventContent(PublicData.Instance.USBEncrypt_EventName, 1.ToString(), string.Empty, PublicData.Instance.start_restore);
                    PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.MetricEvent, eventContent);

                    NextPage();
                }
            });
        }
    }
}
