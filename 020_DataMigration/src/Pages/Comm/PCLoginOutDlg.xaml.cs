/*
 * Sign-out confirmation window whose only result is the bLoginOut flag: Sign Out sets it true and
 * closes, while Cancel and the close button set it false and close, so the caller reads the flag
 * after the window shuts. It binds to the shared LoginOutDlgViewModel instance and toggles the
 * owner's float layer on load and on closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using DataMigration.ViewModel;
using DataMigration.Model;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// PCLoginOutDlg.xaml 的交互逻辑
    /// </summary>
    public partial class PCLoginOutDlg : Window
    {
        /// <summary>
        /// Starts false, so closing by any route other than Sign Out reads as a cancel.
        /// </summary>
        public bool bLoginOut = false;
        LoginOutDlgViewModel viewModel = LoginOutDlgViewModel.Instance;

        public PCLoginOutDlg()
        {
            InitializeComponent();

            this.DataContext = viewModel;

            // Closing fires on every close path, so the float layer is hidden whichever button
            // ended the dialog.
            this.Closing += new CancelEventHandler(PCLoginOutDlg_Closing);
        }

        void PCLoginOutDlg_Closing(object sender, CancelEventArgs e)
        {
            if (this.Owner is MainWindow)
            {
                ((MainWindow)this.Owner).showFloatLayer(false);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.Owner is MainWindow)
            {
                ((MainWindow)this.Owner).showFloatLayer(true);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            bLoginOut = false;
            this.Close();
        }

        private void btnSignOut_Click(object sender, RoutedEventArgs e)
        {
            bLoginOut = true;
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not pressed, and the catch ignores that and
            // any other failure.
            try
            {
                this.DragMove();
            }
            catch (Exception )
            {
                return;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            bLoginOut = false;
            this.Close();
        }
    }
}
