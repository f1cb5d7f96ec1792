/*
 * Collects free-text feedback, and an email address only when RegisterHelper.IsShowEmail allows
 * it, through the view model returned by GetInstance. The constructor resets that view model with
 * InitData and sets IsShowEmail before InitializeComponent, so the XAML reads the final flag when
 * it is built. The email is checked on LostFocus and again on every mouse-down on the window, and
 * the text box is marked Warn while EmailTips is visible. Send runs SendFeedback and closes with
 * true; the close button sends nothing and closes with false.
 */
using DataMigration.Model;
using DataMigration.Properties;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using norrevex.WpfControls.TextBox;
using GalaSoft.MvvmLight.Command;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// FeedBackDlg.xaml 的交互逻辑
    /// </summary>
    public partial class FeedBackDlg : Window
    {
        private FeedBackViewModel feedbackViewModel = FeedBackViewModel.GetInstance();
        public FeedBackDlg()
        {
            feedbackViewModel.InitData.Execute(null);
            feedbackViewModel.IsShowEmail = RegisterHelper.IsShowEmail();
            InitializeComponent();
            // With the email row shown the text area is 92 high, 38 less than the 130 it gets
            // without it.
            if (feedbackViewModel.IsShowEmail)
            {
                TextBoxGrid.Height = 92;
            }
            else
            {
                TextBoxGrid.Height = 130;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Clicking anywhere on the window re-checks the email, so the warning updates even
                // if the box never lost focus.
                feedbackViewModel.CheckIsVaildEmail.Execute(null);
                if (EmailTips.IsVisible)
                    LMATextBoxProperties.SetStatus(EmailTextBox, "Warn");
                else
                    LMATextBoxProperties.SetStatus(EmailTextBox, "Default");
                // DragMove throws if the left button is not pressed; the catch swallows that and
                // any error from the email check.
                this.DragMove();
            }
            catch (Exception)
            {

            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(true);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            feedbackViewModel.SendFeedback.Execute(null);
            this.DialogResult = true;
            Close();
        }
        private void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The warning depends on EmailTips being visible after the check, so CheckIsVaildEmail
            // must run first.
            feedbackViewModel.CheckIsVaildEmail.Execute(null);
            if (EmailTips.IsVisible)
                LMATextBoxProperties.SetStatus(EmailTextBox, "Warn");
            else
                LMATextBoxProperties.SetStatus(EmailTextBox, "Default");
        }
        private void EvritraPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            // Opens the privacy address from the resources through the shell.
            System.Diagnostics.Process.Start(new ProcessStartInfo(DataMigration.Properties.Resources.PrivacyURL));
        }
    }
}
