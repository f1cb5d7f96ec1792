/*
 * The Dropbox sign-up form, the counterpart of SignInUserControl: e-mail, password, the password
 * again and the terms box. A sign-up click checks them in that order (the password by
 * TextVerifyHelper's length rule), then disables the form and makes the account with
 * DropboxAgent.SignUpAsync; the result comes back on the UI dispatcher as SignUpEvent. The
 * "sign in" link (the SignInHint resource's [text]{SignIn_Click} part) raises SignInEvent. The host
 * sets SecurityText (the app key and secret), Email and DropboxSpaceDesc beforehand.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Evritra.DropboxAPI;
using norrevex.WpfControls.TextBox;

namespace Evritra.DropboxUI
{
    /// <summary>The Dropbox sign-up form (e-mail, password twice, terms).</summary>
    public partial class SignUpUserControl : UserControl
    {
        public delegate void EventHandler();
        public delegate void SignUpEventHandler(DropboxAgent.SignUpResult result);
        public delegate void SignUpClickEventHandler(bool? isValid);

        public event SignUpEventHandler SignUpEvent;
        public event EventHandler SignInEvent;
        public event SignUpClickEventHandler SignUpClickEvent;
        public event EventHandler SignUpStartEvent;

        private string _securityText = "";
        private string _email = "";
        /// <summary>Null when the resource text has no link of that type.</summary>
        Hyperlink SignInHyperLink = null;
        Hyperlink DropboxTerms = null;
        Hyperlink EvritraOfferTerms = null;

        public SignUpUserControl()
        {
            InitializeComponent();

            foreach (TextVerifyHelper.ControlTextPair term in TextVerifyHelper.ParseSignInSignUpLink(Evritra.DropboxUI.Properties.Resources.SignInHint, false))
            {
                if (string.IsNullOrEmpty(term.LinkType))
                {
                    Run textRun = new Run(term.Text);
                    textRun.SetResourceReference(TextBlock.ForegroundProperty, "Dropbox_SignInUpText_FontColor");
                    SwitchSignInLine.Inlines.Add(textRun);
                }
                else if (term.LinkType == "SignIn")
                {
                    SignInHyperLink = new Hyperlink(new Run(term.Text));
                    SignInHyperLink.Click += new RoutedEventHandler(SignInLink_Click);
                    SignInHyperLink.SetResourceReference(TextBlock.StyleProperty, "BlueLinkText");
                    SwitchSignInLine.Inlines.Add(SignInHyperLink);
                }
            }

            // The terms sentence holds two links: Dropbox's terms and the offer's terms.
            foreach (TextVerifyHelper.ControlTextPair term in TextVerifyHelper.ParseSignUpPageTermsLink(Evritra.DropboxUI.Properties.Resources.EvritraAndDropboxTermCtrlFullName))
            {
                if (string.IsNullOrEmpty(term.LinkType))
                {
                    Run textRun = new Run(term.Text);
                    textRun.SetResourceReference(TextBlock.ForegroundProperty, "Dropbox_TermText_FontColor");
                    TermsLine.Inlines.Add(textRun);
                }
                else
                {
                    Hyperlink link = new Hyperlink(new Run(term.Text));
                    link.Click += new RoutedEventHandler(term.LinkType == "DropboxTerms" ? (RoutedEventHandler)DropboxTerms_Click : EvritraOfferTerms_Click);
                    link.SetResourceReference(TextBlock.StyleProperty, "BlueLinkText");
                    TermsLine.Inlines.Add(link);
                    if (term.LinkType == "DropboxTerms")
                        DropboxTerms = link;
                    else
                        EvritraOfferTerms = link;
                }
            }
        }

        /// <summary>
        /// set @securityText before use
        /// </summary>
        public string SecurityText
        {
            set { _securityText = value; }
            get { return _securityText; }
        }

        /// <summary>
        /// set @desc text
        /// </summary>
        public string DropboxSpaceDesc
        {
            set
            {
                if (Desc.Text != value)
                    Desc.Text = value;
            }
            get { return Desc.Text; }
        }

        /// <summary>
        /// set @email before use; the box is written only when the value differs from the last one set.
        /// </summary>
        public string Email
        {
            set
            {
                if (value != _email)
                {
                    _email = value;
                    emailTextBox.Text = _email;
                }
            }
            get { return _email; }
        }

        private void SignInLink_Click(object sender, RoutedEventArgs e)
        {
            if (SignInEvent != null)
                SignInEvent();
        }

        private void DropboxTerms_Click(object sender, RoutedEventArgs e)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = @"https://www.dropbox.com/terms";
                process.Start();
            }
        }

        private void EvritraOfferTerms_Click(object sender, RoutedEventArgs e)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = @"https://assets.dropbox.com/documents/en-us/legal/dropbox-evritra-offer-supplemental-terms-conditions.pdf";
                process.Start();
            }
        }

        private void ShowConnectingStatus(bool show)
        {
            LoadingPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            foreach (Hyperlink link in new[] { SignInHyperLink, DropboxTerms, EvritraOfferTerms })
            {
                if (link != null)
                    link.IsEnabled = !show;
            }
            emailTextBox.IsEnabled = !show;
            pwdBox.IsEnabled = !show;
            confirmPwdBox.IsEnabled = !show;
            agreeTermChk.IsEnabled = !show;
            SignUpButton.IsEnabled = !show;
        }

        /// <summary>
        /// Also reached from OnEnterKey with null arguments.
        /// </summary>
        private void SignUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Raised on every click, before the checks.
            if (SignUpClickEvent != null)
                SignUpClickEvent(agreeTermChk.IsChecked);

            // The checks stop at the first failure, which shows its hint.
            if (IsAccountEmptyOrInValid() || IsPasswordInvalid() || IsConfirmPasswordMismatch())
                return;

            if (agreeTermChk.IsChecked != true)
            {
                TermHint.Text = Evritra.DropboxUI.Properties.Resources.TermAgree;
                TermHint.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                ShowConnectingStatus(true);
                if (SignUpStartEvent != null)
                    SignUpStartEvent();

                DropboxAgent.Instance.SignUpAsync(emailTextBox.Text, pwdBox.Password, _securityText, new Action<DropboxAgent.SignUpResult>(SignUpResultAction));
            }
            catch (Exception)
            {
                ShowConnectingStatus(false);
            }
        }

        /// <summary>Called from any thread; unlocks the form and raises SignUpEvent on the UI thread.</summary>
        private void SignUpResultAction(DropboxAgent.SignUpResult result)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(
            delegate
            {
                ShowConnectingStatus(false);
                if (SignUpEvent != null)
                    SignUpEvent(result);
            }));
        }

        /// <summary>True when the attempt must stop: the hint is shown, the box marked and focused.</summary>
        private bool ShowHint(Control box, TextBlock hint, string text)
        {
            hint.Text = text;
            hint.Visibility = Visibility.Visible;
            LMATextBoxProperties.SetStatus(box, "Warn");
            box.Focus();
            return true;
        }

        private bool HideHint(Control box, TextBlock hint)
        {
            hint.Visibility = Visibility.Collapsed;
            LMATextBoxProperties.SetStatus(box, "Default");
            return false;
        }

        private bool IsAccountEmptyOrInValid()
        {
            if (string.IsNullOrEmpty(emailTextBox.Text))
                return ShowHint(emailTextBox, emailHint, Evritra.DropboxUI.Properties.Resources.EnterEmail);
            if (!TextVerifyHelper.IsEmail(emailTextBox.Text))
                return ShowHint(emailTextBox, emailHint, Evritra.DropboxUI.Properties.Resources.InvalidEmail);
            return HideHint(emailTextBox, emailHint);
        }

        private bool IsPasswordInvalid()
        {
            int result;
            if (string.IsNullOrEmpty(pwdBox.Password))
                return ShowHint(pwdBox, pwdHint, Evritra.DropboxUI.Properties.Resources.EnterPwd);
            if (!TextVerifyHelper.CheckPwdFormat(pwdBox.Password, out result))
                return ShowHint(pwdBox, pwdHint, Evritra.DropboxUI.Properties.Resources.InvalidLenPwd);
            return HideHint(pwdBox, pwdHint);
        }

        private bool IsConfirmPasswordMismatch()
        {
            if (confirmPwdBox.Password != pwdBox.Password)
                return ShowHint(confirmPwdBox, confirmPwdHint, Evritra.DropboxUI.Properties.Resources.PwdMismatch);
            return HideHint(confirmPwdBox, confirmPwdHint);
        }

        private void emailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(emailTextBox.Text))
                HideHint(emailTextBox, emailHint);
        }

        private void pwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(pwdBox.Password))
                HideHint(pwdBox, pwdHint);
        }

        private void confirmPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(confirmPwdBox.Password))
                HideHint(confirmPwdBox, confirmPwdHint);
        }

        private void agreeTermChk_Click(object sender, RoutedEventArgs e)
        {
            if (agreeTermChk.IsChecked == true)
                TermHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Empties the boxes and checks the terms box again, its default in the markup.
        /// </summary>
        public void ClearInputInformation()
        {
            emailTextBox.Clear();
            pwdBox.Clear();
            confirmPwdBox.Clear();
            agreeTermChk.IsChecked = true;
        }

        /// <summary>
        /// The theme dictionary follows the system high-contrast setting, as in SignInUserControl.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string path = "/Evritra.DropboxUI;component/Theme/DefaultStyle.xaml";
            if (SystemParameters.HighContrast)
            {
                path = "/Evritra.DropboxUI;component/Theme/HighContrastStyle.xaml";
            }
            this.Resources.MergedDictionaries.Clear();
            this.Resources.MergedDictionaries.Add(Application.LoadComponent(new Uri(path, UriKind.Relative)) as ResourceDictionary);
        }

        private void OnEnterKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SignUpButton_Click(null, null);
            }
        }
    }
}
