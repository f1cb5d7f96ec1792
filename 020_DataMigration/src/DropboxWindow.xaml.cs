using System;
using System.ComponentModel;
using System.Windows;
using DataMigration.Model;
using DataMigration.Pages;
using DataMigration.Utilities;

namespace DataMigration
{
    /// <summary>
    /// The new PC's cloud sub-wizard: Dropbox sign-in (or sign-up), then the guide page that
    /// follows the Dropbox install. When the install is done the guide closes this window and the
    /// app exits with it.
    /// </summary>
    public partial class DropboxWindow : Window
    {
        public readonly Navigator Navigator = new Navigator();

        public NewPCCloudSignInPage newPCCloudSignInPage = new NewPCCloudSignInPage();
        public NewPCCloudSignUpPage newPCCloudSignUpPage = new NewPCCloudSignUpPage();
        public NewPCCloudGuidePage newPCCloudGuidePage = new NewPCCloudGuidePage();

        public DropboxWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.CloudPageTitle;
            Navigator.Flow.AddRange(new PageBase[] { newPCCloudSignInPage, newPCCloudSignUpPage, newPCCloudGuidePage });
            foreach (PageBase page in Navigator.Flow)
            {
                page.MainWindow = this;
                page.Navigator = Navigator;
                pageGrid.Children.Add(page);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Navigator.GoToPage(newPCCloudSignInPage);
        }

        public void showFloatLayer(bool show)
        {
            floatLayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            foreach (PageBase page in Navigator.Flow)
            {
                try
                {
                    page.ClosePage();
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(ex, "ClosePage of {0}", page.GetType().Name);
                }
            }
        }

        /// <summary>Closed for good (install done): the main window goes too.</summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (PublicData.Instance.ExitDirectly && Owner != null)
            {
                Owner.Close();
            }
        }
    }
}
