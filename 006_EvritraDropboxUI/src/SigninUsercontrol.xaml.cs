/*
 * Drives a sign-in form: the constructor builds the sign-up and terms lines from formatted
 * resource strings, and a sign-in click checks e-mail, password and the terms box in that order
 * before disabling the form and starting an asynchronous sign-in. The result comes back through a
 * callback that re-enables the form on the UI dispatcher and raises SignInEvent. The host listens
 * to the public events and sets SecurityText and Email beforehand. The theme dictionary follows
 * the system high-contrast setting, applied on Loaded and again when the attached HighContrast
 * property changes. The page links raise their event, then open a web page.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Automation;
using Evritra.DropboxAPI;
using System.Windows.Markup;
using norrevex.WpfControls.TextBox;


namespace Evritra.DropboxUI
{
    /// <summary>
    /// SigninUsercontrol.xaml 的交互逻辑
    /// </summary>
    public partial class SignInUserControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Attached property registered on this type. Its change callback ignores the new value and
        /// re-reads the system high-contrast setting, so each change of its value on any element
        /// only acts as a trigger to reload the theme.
        /// </summary>
        public static readonly DependencyProperty HighContrastProperty = DependencyProperty.RegisterAttached("HighContrast", typeof(bool), typeof(SignInUserControl), new PropertyMetadata(false, OnHighContrastChanged));
        public delegate void EventHandler();
        public delegate void SignInEventHandler(DropboxAPI.DropboxAgent.SignInResult result);
        /// <summary>
        /// Receives the terms box state as a nullable bool, because CheckBox.IsChecked is null when
        /// a three-state box is indeterminate.
        /// </summary>
        public delegate void SignInClickEventhandler(Nullable<bool> termsChecked);
        public event SignInEventHandler SignInEvent;
        public event EventHandler SignUpEvent;
        public event EventHandler NoThanksEvent;
        public event EventHandler ForgetPasswordClickEvent;
        public event EventHandler EvritraOfferTermsClickEvent;
        public event EventHandler ViewOfferDetailClickEvent;
        public event SignInClickEventhandler SignInClickEvent;
        public event EventHandler SignInStartEvent;
        /// <summary>
        /// Passed unchanged as the third argument of SignInAsync, and stays an empty string unless
        /// the host sets SecurityText.
        /// </summary>
        private string _securityText = "";
        /// <summary>
        /// Cached value behind Email. Typing in the e-mail box does not update it, so it holds the
        /// last value the host assigned.
        /// </summary>
        private string _email = "";
        /// <summary>
        /// This link and the terms link below are created in the constructor only when the parsed
        /// resource text has a part of the matching link type. Otherwise they stay null, which is
        /// why every use checks them for null.
        /// </summary>
        Hyperlink SignUpHyperLink = null;
        Hyperlink EvritraOfferTerms = null;
        bool _isFRE = false;
        /// <summary>
        /// Points at the most recently constructed control and is set before InitializeComponent.
        /// The static HighContrast callback can only restyle this one instance.
        /// </summary>
        private static SignInUserControl instance = null;

        /// <summary>
        /// Runs only once the control has loaded, because before that UserControl_Loaded applies
        /// the same theme choice itself.
        /// </summary>
        static void OnHighContrastChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (instance != null && instance.IsLoaded)
            {
                string path = "/Evritra.DropboxUI;component/Theme/DefaultStyle.xaml";
                bool result = System.Windows.SystemParameters.HighContrast;
                if (result == true)
                {
                    path = "/Evritra.DropboxUI;component/Theme/HighContrastStyle.xaml";
                }
                // Clearing first replaces the earlier theme instead of stacking dictionaries, so
                // each key resolves from exactly one theme file. The runs and links use resource
                // references, so they pick up the new colours and styles without being rebuilt.
                instance.Resources.MergedDictionaries.Clear();
                ResourceDictionary rd = Application.LoadComponent(new System.Uri(path, UriKind.Relative)) as ResourceDictionary;
                instance.Resources.MergedDictionaries.Add(rd);
            }
        }

        public static bool GetHighContrast(DependencyObject obj)
        {
            return (bool)obj.GetValue(HighContrastProperty);
        }

        public static void SetHighContrast(DependencyObject obj, bool value)
        {
            obj.SetValue(HighContrastProperty, value);
        }

        public SignInUserControl()
        {
            instance = this;
            InitializeComponent();

            //SignUp click
            {
                // Parts with no link type become plain runs, and a part of type SignUp becomes a
                // hyperlink. A part with any other link type matches neither branch and is dropped
                // from the line.
                var terms = TextVerifyHelper.ParseSignInSignUpLink(Evritra.DropboxUI.Properties.Resources.DropboxSpaceDesc, true);
                foreach (TextVerifyHelper.ControlTextPair term in terms)
                {

                    if (string.IsNullOrEmpty(term.LinkType))
                    {
                        Run textRun = new Run(term.Text);

			textRun.FontSize = 15;
			textRun.FontFamily = new System.Windows.Media.FontFamily("Helvetica");
                        // SetResourceReference keeps the colour as a dynamic lookup of the key. It
                        // is therefore resolved from whichever theme dictionary is merged at the
                        // time and follows a later theme swap.
                        textRun.SetResourceReference(TextBlock.ForegroundProperty, "Dropbox_SignInUpText_FontColor");
                        SwitchSignUpLine.Inlines.Add(textRun);
                    }
                    else if (term.LinkType == "SignUp")
                    {
                        SignUpHyperLink = new Hyperlink(new Run(term.Text));
                        SignUpHyperLink.Click += new RoutedEventHandler(SignUpButton_Click);
                        SignUpHyperLink.FontFamily = new System.Windows.Media.FontFamily("Helvetica");
                        SignUpHyperLink.FontSize = 14;
                        SignUpHyperLink.SetResourceReference(TextBlock.StyleProperty, "BlueLinkText");
                        SwitchSignUpLine.Inlines.Add(SignUpHyperLink);
                    }
                }
            }

            //EvritraOfferTerms click
            {
                // The terms sentence beside the check box is parsed the same way. Only parts of
                // type EvritraOfferTerms become a link, which is wired to Terms_Click.
                var terms = TextVerifyHelper.ParseSignInPageTermsLink(Evritra.DropboxUI.Properties.Resources.EvritraTermCtrlFullName);
                foreach (TextVerifyHelper.ControlTextPair term in terms)
                {

                    if (string.IsNullOrEmpty(term.LinkType))
                    {
                        Run textRun = new Run(term.Text);
			textRun.FontFamily = new System.Windows.Media.FontFamily("Helvetica");
			textRun.FontSize = 12;
			textRun.SetResourceReference(TextBlock.ForegroundProperty, "Dropbox_TermText_FontColor");
                        TermsLine.Inlines.Add(textRun);
                    }
                    else if (term.LinkType == "EvritraOfferTerms")
                    {
                        EvritraOfferTerms = new Hyperlink(new Run(term.Text));
                        EvritraOfferTerms.Click += new RoutedEventHandler(Terms_Click);
                        EvritraOfferTerms.FontFamily = new System.Windows.Media.FontFamily("Helvetica");
                        EvritraOfferTerms.FontSize = 12;
                        EvritraOfferTerms.SetResourceReference(TextBlock.StyleProperty, "BlueLinkText");
                        TermsLine.Inlines.Add(EvritraOfferTerms);
                    }
                }
            }

            // Gives screen readers the terms sentence as the check box name, since the visible
            // sentence sits in a separate TextBlock that the box does not own.
            AutomationProperties.SetName(agreeTermChk, GetCheckBoxAutomationPropertiesName());
        }

        private void HighContrastPropertyOwner_HighContrastChanged(bool isHighContrast)
        {
        }

        private string GetCheckBoxAutomationPropertiesName()
        {
            string thatString = Evritra.DropboxUI.Properties.Resources.EvritraTermCtrlFullName;
            if (string.IsNullOrEmpty(thatString))
                return string.Empty;


            thatString = thatString.Replace("[", "");
            thatString = thatString.Replace("]{EvritraOfferTerms_Click}", "");
            return thatString;
        }

        private void SignUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (SignUpEvent != null)
                SignUpEvent();
        }

        /// <summary>
        /// Clears the warning as soon as any text is typed, but the address format is checked again
        /// only on the next sign-in attempt. Emptying the box leaves an existing hint as it is.
        /// </summary>
        private void emailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(emailTextBox.Text))
            {
                emailHint.Visibility = System.Windows.Visibility.Collapsed;
                LMATextBoxProperties.SetStatus(emailTextBox, "Default");
            }
        }

        /// <summary>
        /// Raises the event before opening the page, so listeners still run if starting the browser
        /// throws.
        /// </summary>
        private void ForgotPwdButton_Click(object sender, RoutedEventArgs e)
        {
            if (ForgetPasswordClickEvent != null)
                ForgetPasswordClickEvent();
	            // With UseShellExecute at its .NET Framework default of true, a web address as
	            // FileName opens in the default browser. Disposing the Process object frees only
	            // its handle and does not close the browser.
	            using (Process process = new Process())
	            {
	                process.StartInfo.FileName = @"https://www.dropbox.com/forgot";
	                process.Start();
	            }
        }

        /// <summary>
        /// Toggles the busy state: it shows the loading panel and disables every input and link, or
        /// does the reverse. The links are null-checked because they exist only when their resource
        /// text contains them.
        /// </summary>
        private void ShowConnectingStatus(bool show)
        {
            if (show)
            {
                LoadingPanel.Visibility = System.Windows.Visibility.Visible;
                if (SignUpHyperLink != null)
                {
                    SignUpHyperLink.IsEnabled = false;
                }
                emailTextBox.IsEnabled = false;
                pwdBox.IsEnabled = false;
                ForgetPwdHyperlink.IsEnabled = false;
                agreeTermChk.IsEnabled = false;
                if (EvritraOfferTerms != null)
                {
                    EvritraOfferTerms.IsEnabled = false;
                }

                SignInButton.IsEnabled = false;
            }
            else
            {
                LoadingPanel.Visibility = System.Windows.Visibility.Collapsed;
                if (SignUpHyperLink != null)
                {
                    SignUpHyperLink.IsEnabled = true;
                }
                emailTextBox.IsEnabled = true;
                pwdBox.IsEnabled = true;
                ForgetPwdHyperlink.IsEnabled = true;
                agreeTermChk.IsEnabled = true;
                if (EvritraOfferTerms != null)
                {
                    EvritraOfferTerms.IsEnabled = true;
                }

                SignInButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Also reached from OnEnterKey with null arguments, which this handler never reads.
        /// </summary>
        private void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            // Raised on every click before any check, so listeners also see attempts that fail
            // validation, along with the box state at that moment.
            if (SignInClickEvent != null)
                SignInClickEvent(agreeTermChk.IsChecked);

            // Checks stop at the first failure, so a click newly shows at most one hint. For
            // example, an empty e-mail with an empty password shows only the e-mail hint and
            // focuses the e-mail box.
            if (IsAccountEmptyOrInValid())
                return;

            if (IsPasswordEmpty())
                return;

            // Comparing to true treats an indeterminate (null) box like an unchecked one.
            if (agreeTermChk.IsChecked != true)
            {
                TermHint.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            try
            {
                // Despite its name, the callback receives every SignInResult. It is what leaves
                // the busy state once the call has started without throwing.
                var signInErrorAction = new Action<DropboxAPI.DropboxAgent.SignInResult>(SignInErrorAction);
                // The busy state is set before the call, so the form cannot be edited or clicked
                // again while the request is pending.
                ShowConnectingStatus(true);
                if (SignInStartEvent != null)
                    SignInStartEvent();

                DropboxAPI.DropboxAgent.Instance.SignInAsync(emailTextBox.Text, pwdBox.Password, _securityText, signInErrorAction);
            }
            catch (System.Exception)
            {
               // Only an exception thrown synchronously by the call lands here. The form is
               // unlocked, but SignInEvent is not raised, so listeners get no result for that
               // attempt.
               ShowConnectingStatus(false);
            }

        }

        private void SignInErrorAction(DropboxAPI.DropboxAgent.SignInResult result)
        {
            // Dispatcher.Invoke runs the block on the control's UI thread and waits for it, so the
            // callback can arrive from any thread. Background priority lets pending input and
            // render work go first.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(
            delegate
            {
                ShowConnectingStatus(false);
                if (SignInEvent != null)
                    SignInEvent(result);

            }));
        }

        /// <summary>
        /// Returns true when the attempt must stop. On failure it sets the hint text, shows the
        /// hint, marks the box with the Warn status and moves focus there; on success it hides the
        /// hint and resets the status.
        /// </summary>
        private bool IsAccountEmptyOrInValid()
        {
            if (string.IsNullOrEmpty(emailTextBox.Text))
            {
                emailHint.Text = Evritra.DropboxUI.Properties.Resources.EnterEmail;
                emailHint.Visibility = System.Windows.Visibility.Visible;
                LMATextBoxProperties.SetStatus(emailTextBox, "Warn");
                emailTextBox.Focus();
                return true;
            }

            // Reached only for non-empty text, so IsEmail is never asked about an empty string.
            if (!TextVerifyHelper.IsEmail(emailTextBox.Text))
            {
                emailHint.Text = Evritra.DropboxUI.Properties.Resources.InvalidEmail;
                emailHint.Visibility = System.Windows.Visibility.Visible;
                LMATextBoxProperties.SetStatus(emailTextBox, "Warn");
                emailTextBox.Focus();

                return true;
            }

            emailHint.Visibility = System.Windows.Visibility.Collapsed;
            LMATextBoxProperties.SetStatus(emailTextBox, "Default");

            return false;
        }

        /// <summary>
        /// Same contract as the e-mail check: true means stop, with the hint, Warn status and focus
        /// set.
        /// </summary>
        private bool IsPasswordEmpty()
        {
            if (string.IsNullOrEmpty(pwdBox.Password))
            {
                pwdHint.Text = Evritra.DropboxUI.Properties.Resources.EnterPwd;
                pwdHint.Visibility = System.Windows.Visibility.Visible;
                LMATextBoxProperties.SetStatus(pwdBox, "Warn");
                pwdBox.Focus();
                return true;
            }

            pwdHint.Visibility = System.Windows.Visibility.Collapsed;
            LMATextBoxProperties.SetStatus(pwdBox, "Default");
            return false;
        }

        /// <summary>
        /// set @securityText before use
        /// </summary>	
        public string SecurityText
        {
            set
            {
                _securityText = value;
            }
            get
            {
                return _securityText;
            }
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
            get
            {
                return Desc.Text;
            }
        }

        /// <summary>
        /// Only stored and returned by this control, and the setter writes only when the value
        /// changes.
        /// </summary>
        public bool IsFRE
        {
            get
            {
                return _isFRE;
            }

            set
            {
                if (value != _isFRE)
                {
                    _isFRE = value;
                }
            }
        }

        /// <summary>
        /// set @email before use
        /// </summary>	
        public string Email
        {
            // Writes the text box only when the value differs from the cached one. Assigning the
            // same address again therefore does not restore text the user has since edited or
            // cleared.
            set
            {
                if (value != _email)
                {
                    _email = value;
                    emailTextBox.Text = _email;
                }
            }
            get
            {
                return _email;
            }
        }

        /// <summary>
        /// Hides the password warning as soon as anything is typed; it never shows one.
        /// </summary>
        private void pwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(pwdBox.Password))
            {
                pwdHint.Visibility = System.Windows.Visibility.Collapsed;
                LMATextBoxProperties.SetStatus(pwdBox, "Default");
            }
        }

        /// <summary>
        /// Raises the event first, then opens the supplemental terms document in the default
        /// browser the same way as the password page.
        /// </summary>
        private void Terms_Click(object sender, RoutedEventArgs e)
        {
            if (EvritraOfferTermsClickEvent != null)
                EvritraOfferTermsClickEvent();
            //EvritraOfferTerms procotol link
            using (Process process = new Process())
            {
                process.StartInfo.FileName = @"https://assets.dropbox.com/documents/en-us/legal/dropbox-evritra-offer-supplemental-terms-conditions.pdf";
                process.Start();
            }
        }

        /// <summary>
        /// Checking the box hides the terms hint. Unchecking never shows it, since the hint appears
        /// only on a sign-in attempt.
        /// </summary>
        private void agreeTermChk_Click(object sender, RoutedEventArgs e)
        {
            if (agreeTermChk.IsChecked == true)
                TermHint.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void NoThanks_Click(object sender, RoutedEventArgs e)
        {
            if (NoThanksEvent != null)
                NoThanksEvent();
        }

        /// <summary>
        /// Same pattern: the event first, then the offer help page in the default browser.
        /// </summary>
        private void ViewOfferDetails_Click(object sender, RoutedEventArgs e)
        {
            if (ViewOfferDetailClickEvent != null)
                ViewOfferDetailClickEvent();
            using (Process process = new Process())
            {
                process.StartInfo.FileName = @"https://www.dropbox.com/help/space/evritra-offer";
                process.Start();
            }
        }

        /// <summary>
        /// Resets the terms box to checked, the same default the markup gives it. Any visible
        /// e-mail or password hint stays, because the change handlers hide hints only for non-empty
        /// text. The cached Email value is also kept.
        /// </summary>
        public void ClearInputInformation()
        {
            emailTextBox.Clear();
            pwdBox.Clear();
            agreeTermChk.IsChecked = true;
        }

        /// <summary>
        /// Only the three hyperlinks follow visibility. The text boxes, check box and button keep
        /// whatever state ShowConnectingStatus last set.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == true)
            {
                if (SignUpHyperLink != null)
                {
                    SignUpHyperLink.IsEnabled = true;
                }
                if (EvritraOfferTerms != null)
                {
                    EvritraOfferTerms.IsEnabled = true;
                }
                ForgetPwdHyperlink.IsEnabled = true;
            }
            else
            {
                if (SignUpHyperLink != null)
                {
                    SignUpHyperLink.IsEnabled = false;
                }
                if (EvritraOfferTerms != null)
                {
                    EvritraOfferTerms.IsEnabled = false;
                }
                ForgetPwdHyperlink.IsEnabled = false;
            }
        }
        /// <summary>
        /// Makes the same theme choice as the HighContrast callback. That callback skips a control
        /// that has not loaded yet, so the control gets its first theme here.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string path = "/Evritra.DropboxUI;component/Theme/DefaultStyle.xaml";
            bool result = System.Windows.SystemParameters.HighContrast;
            if (result == true)
            {
                path = "/Evritra.DropboxUI;component/Theme/HighContrastStyle.xaml";
            }
            this.Resources.MergedDictionaries.Clear();
            ResourceDictionary rd = Application.LoadComponent(new System.Uri(path, UriKind.Relative)) as ResourceDictionary;
            this.Resources.MergedDictionaries.Add(rd);

        }

        /// <summary>
        /// Enter, on key release in either the e-mail or the password box, behaves like clicking
        /// Sign in, including raising SignInClickEvent and running all checks.
        /// </summary>
        private void OnEnterKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SignInButton_Click(null, null);
            }
        }

    }
}
