/*
 * USB backup: the user ticks the local folders and files to back up (TreeSelectVM loads the tree
 * from the service) and may set a password with confirmation. Migrate sends the mode (Backup) and
 * runs USBFileChooseVM's USBMigrateCmd, which derives the key and sends key, settings and selected
 * ids, then the page moves on to the backup progress.
 */
using DataMigration.Model;
using DataMigration.ViewModel.USB;
using DMigration.NamedPipeProtocol;
using System.Windows;

namespace DataMigration.Pages
{
    /// <summary>
    /// USBFileChoosePage.xaml 的交互逻辑
    /// </summary>
    public partial class USBFileChoosePage : PageBase
    {
        private readonly USBFileChooseVM vm = new USBFileChooseVM();

        public USBFileChoosePage()
        {
            InitializeComponent();
            DataContext = vm;
        }

        public override void ShowPage()
        {
            MetricsData.Instance.Send("Pages.USBFileChoosePage", "Pages.MainWindow");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "USBFileChoosePage_Show");
            vm.TreeVM.InitData.Execute(null);
            PasswordInput.Clear();
            ReEnterPasswordInput.Clear();
            vm.TreeVM.Refresh();
            base.ShowPage();
        }

        public override void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "USBFileChoosePage_Hide");
            base.HidePage();
        }

        public override void ClosePage()
        {
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.USBFileChoosePage", "Backup");
            base.ClosePage();
        }

        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            vm.TreeVM.Password = PasswordInput.SecurePassword;
            vm.TreeVM.CheckIsVaildPattern.Execute(null);
            PasswordPatternText.Visibility = vm.TreeVM.IsVaildPattern || PasswordInput.Password.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ShowPasswordMatch();
        }

        private void ReEnterPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            vm.TreeVM.ReEnterPassword = ReEnterPasswordInput.SecurePassword;
            ShowPasswordMatch();
        }

        private void ShowPasswordMatch()
        {
            bool match = PasswordInput.Password == ReEnterPasswordInput.Password;
            PasswordNotMatchText.Visibility = match || ReEnterPasswordInput.Password.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void btnMigrate_Click(object sender, RoutedEventArgs e)
        {
            if (vm.TreeVM.IsShowSetPassword)
            {
                // A password is set only when both entries match and follow the pattern.
                if (PasswordInput.Password.Length == 0 || PasswordInput.Password != ReEnterPasswordInput.Password || !vm.TreeVM.IsVaildPattern)
                {
                    ShowPasswordMatch();
                    return;
                }
            }
            else
            {
                vm.TreeVM.ReEnterPassword = null;
            }

            if (!vm.USBMigrateCmd.CanExecute(null))
            {
                PublicData.MessageBox(Properties.Resources.No_Item_Selected, this.MainWindow);
                return;
            }

            PublicData.Instance.IsEncryptedUSBTransfer = vm.TreeVM.IsShowSetPassword;
            MetricsData.Instance.Send("Features.USBFileChoosePage.MigrateButton", "Pages.USBFileChoosePage", "Backup");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.StartUSBTransfer, (int)USBTransferMode.Backup);
            vm.USBMigrateCmd.Execute(null);
            NextPage();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            PrePage();
        }
    }
}
