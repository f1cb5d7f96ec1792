/*
 * Waiting window centered on its owner that swallows Alt+F4 so the keyboard shortcut cannot close
 * it. On load it shows the owner's float layer and sets its height to fit the content panel; on
 * closing it hides the layer again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataMigration.Pages.NewPage
{
    /// <summary>
    /// ScannPageWaitingforDlg.xaml 的交互逻辑
    /// </summary>
    public partial class ScannPageWaitingforDlg : Window
    {
        public ScannPageWaitingforDlg()
        {
            
            InitializeComponent();
            this.Loaded += ScannPageWaitingforDlg_Loaded;
            this.Closing += ScannPageWaitingforDlg_Closing;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.KeyDown += ScannPageWaitingforDlg_KeyDown;
        }

        void ScannPageWaitingforDlg_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F4 arrives as Key.System with the real key in SystemKey; marking it handled
            // stops the window from closing.
            if (e.Key == Key.System
              && e.SystemKey == Key.F4)
            {
                e.Handled = true;
            }
        }

        void ScannPageWaitingforDlg_Closing(object sender, CancelEventArgs e)
        {
            if (Owner is MainWindow)
            {
                ((MainWindow)Owner).showFloatLayer(false);
            }
        }

        void ScannPageWaitingforDlg_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow)
            {
                ((MainWindow)Owner).showFloatLayer(true);
            }
            // ActualHeight is known only after layout, so this runs in Loaded; a 160-pixel panel
            // gives a 200-pixel window.
            this.Height = 40 + this.contentPanel.ActualHeight;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Errors from DragMove, such as when the left button is no longer down, are
                // ignored.
                this.DragMove();
            }
            catch (Exception )
            {
                return;
            }
        }
    }
}
