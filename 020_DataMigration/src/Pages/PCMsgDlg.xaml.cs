/*
 * Shows a borderless modal message dialog whose two buttons, btnOk and btnCancel, get their
 * captions and meaning from a MsgDialogType chosen at construction. The constructors chain, so
 * InitButtonCaptions always runs before an image or a custom user control changes the layout.
 * Clicks, Enter/Space and the close button become a DialogResult, which closes the window, after
 * the optional OK, Cancel or Close event has fired. While the dialog is open, an owning MainWindow
 * or DropboxWindow shows its float layer, which Window_Loaded turns on and Closing turns off.
 */
namespace DataMigration.Pages
{
    using DataMigration.Model;
    using DataMigration.Pages.UserControls;
    using DataMigration.Properties;
    using DataMigration.Utilities;
    using DataMigration.Utilities.Helper;
    using DataMigration.ViewModel;
    using norrevex.WpfControls.ImageButton;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public partial class PCMsgDlg : Window
    {
        private string showContent = null;
        /// <summary>
        /// Set only by the constructor; it decides the captions in InitButtonCaptions and how
        /// Button_Click and Enter/Space map to DialogResult.
        /// </summary>
        private MsgDialogType Type;
        /// <summary>
        /// Set only when a MigrateOrSignOut control raises feedbackClicked. That path closes the
        /// window without a DialogResult, so this flag is the only record of why it closed.
        /// </summary>
        public bool FeedbackClicked { get; set; }

        /// <summary>
        /// Type keeps its default enum value here, so InitButtonCaptions applies whatever captions
        /// that value selects. The close button is Hidden rather than Collapsed, so it still takes
        /// up its space in the layout.
        /// </summary>
        public PCMsgDlg(string msgContent, string caption = null, bool showCloseBtn = false)
        {
            InitializeComponent();
            this.Closing += PCMsgDlg_Closing;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.KeyDown += new KeyEventHandler(PCMsgDlg_KeyDown);
            this.showContent = msgContent;
            this.labContent.Text = this.showContent;
            this.InitButtonCaptions();
            if (!showCloseBtn)
                this.btnClose.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Runs on every close path, both a set DialogResult and Close(), so the float layer that
        /// Window_Loaded switched on is always switched off again; owners of any other type are
        /// left alone.
        /// </summary>
        void PCMsgDlg_Closing(object sender, CancelEventArgs e)
        {
            if (this.Owner is MainWindow)
            {
                (this.Owner as MainWindow).showFloatLayer(false);
            }
            else if (this.Owner is DropboxWindow)
            {
                (this.Owner as DropboxWindow).showFloatLayer(false);
            }
        }

        /// <summary>
        /// The other typed constructors chain into this one, so Type is set before
        /// InitButtonCaptions reads it.
        /// </summary>
        public PCMsgDlg(string msgContent, MsgDialogType type, string caption = null, bool showCloseBtn = false)
        {
            InitializeComponent();
            this.Closing += PCMsgDlg_Closing;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.KeyDown += new KeyEventHandler(PCMsgDlg_KeyDown);
            this.showContent = msgContent;
            this.labContent.Text = this.showContent;
            this.Type = type;
            this.InitButtonCaptions();

            if (!showCloseBtn)
                this.btnClose.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// This runs after the chained constructor, so btnCancel is already Visible for the
        /// two-button types. Those get a bottom margin of 24, while the single-button Ok type gets
        /// 62. The image is a dynamic resource reference looked up by the key imgSourceName.
        /// </summary>
        public PCMsgDlg(string msgContent, string imgSourceName, MsgDialogType type, string caption = null, bool showCloseBtn = false) :
            this(msgContent, type, caption, showCloseBtn)
        {
            this.imgContent.Visibility = System.Windows.Visibility.Visible;
            this.imgContent.SetResourceReference(System.Windows.Controls.Image.SourceProperty, imgSourceName);
            if (this.btnCancel.Visibility == System.Windows.Visibility.Visible)
            {
                this.contentPanel.Margin = new Thickness
                {
                    Left = 28,
                    Top = 40,
                    Right = 28,
                    Bottom = 24
                };
            }
            else
            {
                this.contentPanel.Margin = new Thickness
                {
                    Left = 28,
                    Top = 40,
                    Right = 28,
                    Bottom = 62
                };
            }
        }

        /// <summary>
        /// Customized window, with the first row defined in usercontrol provided
        /// </summary>
        public PCMsgDlg(UserControl mainPanelContent, Thickness ucMargin, string btnOKText, string btnCancelText,
            string caption = null, bool showCloseBtn = false, MsgDialogType type = MsgDialogType.Custom) :
            this(string.Empty, type, caption, showCloseBtn)
        {
            // The message label is not used here; the supplied control fills mainPanel instead.
            this.labContent.Visibility = System.Windows.Visibility.Collapsed;
            // A null or empty caption hides that button. With both texts empty, the dialog closes
            // only by Enter/Space, by the close button if it is shown, or by the control itself.
            if (string.IsNullOrEmpty(btnOKText))
            {
                this.btnOk.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.btnOk.Visibility = System.Windows.Visibility.Visible;
                this.btnOk.Content = btnOKText;
            }

            if (string.IsNullOrEmpty(btnCancelText))
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                this.btnCancel.Content = btnCancelText;
            }

            // mainPanel has no row definitions, so row 0 is its single cell, which the control
            // shares with the collapsed label.
            System.Windows.Controls.Grid.SetRow(mainPanelContent, 0);
            this.mainPanel.Children.Add(mainPanelContent);
            // The caller's margin replaces any margin set earlier.
            this.contentPanel.Margin = ucMargin;

            // A feedback click closes the dialog only for MigrateOrSignOut, and only when the
            // control is a PCLoginOutUserControl. Close() without a DialogResult makes ShowDialog
            // return false.
            if (this.Type == MsgDialogType.MigrateOrSignOut)
            {
                PCLoginOutUserControl c = mainPanelContent as PCLoginOutUserControl;
                this.FeedbackClicked = false;
                if (c != null)
                {
                    c.feedbackClicked += () =>
                    {
                        this.FeedbackClicked = true;
                        this.Close();
                    };
                }
            }
        }

        /// <summary>
        /// Custom and MigrateOrSignOut match no branch, so their captions come from the custom
        /// constructor's texts. Only the two-button types make btnCancel visible; Ok leaves it
        /// collapsed as declared in the XAML.
        /// </summary>
        private void InitButtonCaptions()
        {
            if (this.Type == MsgDialogType.Custom)
            {
                // Custom window, with the first row defined in usercontrol provided.
                return;
            }

            if (this.Type == MsgDialogType.Ok)
            {
                this.btnOk.Content = Properties.Resources.ButtonText_Ok;
            }
            else if (this.Type == MsgDialogType.OkCancel)
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                this.btnOk.Content = Properties.Resources.ButtonText_Ok;
                this.btnCancel.Content = Properties.Resources.ButtonText_Cancel;
            }
            else if (this.Type == MsgDialogType.YesNo)
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                this.btnOk.Content = Properties.Resources.ButtonText_Yes;
                this.btnCancel.Content = Properties.Resources.ButtonText_No;
            }
            else if (this.Type == MsgDialogType.InstallNowOrLater)
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                this.btnOk.Content = Properties.Resources.ButtonText_InstallNow;
                this.btnCancel.Content = Properties.Resources.ButtonText_InstallLater;
            }
            else if (this.Type == MsgDialogType.ContinueClose)
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                this.btnOk.Content = Properties.Resources.ButtonText_Continue;
                this.btnCancel.Content = Properties.Resources.ButtonText_Close;
            }
            else if (this.Type == MsgDialogType.RetrySkip)
            {
                this.btnCancel.Visibility = System.Windows.Visibility.Visible;
                this.btnOk.Content = Properties.Resources.ButtonText_Retry;
                this.btnCancel.Content = Properties.Resources.ButtonText_Skip;
            }
        }

        /// <summary>
        /// Enter or Space accepts the dialog. The result is true for most types but false for
        /// MigrateOrSignOut, matching Button_Click, where btnOk means false for that type. Setting
        /// DialogResult closes the modal window.
        /// </summary>
        private void PCMsgDlg_KeyDown(object sendert, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter) || (e.Key == Key.Space))
            {
                if (this.Type == MsgDialogType.MigrateOrSignOut)
                {
                    DialogResult = false;
                }
                else
                {
                    DialogResult = true;
                }
            }
        }

        /// <summary>
        /// DragMove lets the user drag the borderless window. It can throw when the left button is
        /// no longer pressed, and those errors are ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    this.DragMove();
                }
            }
            catch (Exception)
            {
                // ignore errors while move window
            }
        }

        /// <summary>
        /// Each of these is raised before DialogResult is set, so handlers run while the window is
        /// still open.
        /// </summary>
        public event Action<object, RoutedEventArgs> OKBtnClickEvent;
        public event Action<object, RoutedEventArgs> CancelBtnClickEvent;
        public event Action<object, RoutedEventArgs> CloseBtnClickEvent;

        /// <summary>
        /// A sender that is not a Button closes the dialog with a null result.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if(btn == null)
            {
                this.DialogResult = null;
                return;
            }

            string btnName = btn.Name?.ToString();
            // The Ok type has only btnOk, which maps to true.
            if (this.Type == MsgDialogType.Ok)
            {
                if (btnName == "btnOk")
                {
                    if (this.OKBtnClickEvent != null)
                    {
                        this.OKBtnClickEvent(sender, e);
                    }
                    this.DialogResult = true;
                }
            }
            else if (this.Type == MsgDialogType.OkCancel ||
                this.Type == MsgDialogType.YesNo ||
                this.Type == MsgDialogType.InstallNowOrLater ||
                this.Type == MsgDialogType.ContinueClose ||
                this.Type == MsgDialogType.RetrySkip ||
                this.Type == MsgDialogType.Custom)
            {
                if (btnName == "btnOk")
                {
                    if (this.OKBtnClickEvent != null)
                    {
                        this.OKBtnClickEvent(sender, e);
                    }
                    this.DialogResult = true;
                }
                else if (btnName == "btnCancel")
                {
                    if (this.CancelBtnClickEvent != null)
                    {
                        this.CancelBtnClickEvent(sender, e);
                    }
                    this.DialogResult = false;
                }
            }
            else if (this.Type == MsgDialogType.MigrateOrSignOut)
            {
                // For MigrateOrSignOut the mapping is inverted: btnOk gives false and btnCancel
                // gives true.
                if (btnName == "btnOk")
                {
                    if (this.OKBtnClickEvent != null)
                    {
                        this.OKBtnClickEvent(sender, e);
                    }
                    this.DialogResult = false;
                }
                else if (btnName == "btnCancel")
                {
                    if (this.CancelBtnClickEvent != null)
                    {
                        this.CancelBtnClickEvent(sender, e);
                    }
                    this.DialogResult = true;
                }
            }
            else
            {
                // Any type not listed above closes with a null result.
                this.DialogResult = null;
            }
        }

        /// <summary>
        /// Owner must be set before ShowDialog for the float layer to appear, and only MainWindow
        /// and DropboxWindow owners react.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.Owner is MainWindow)
            {
                (this.Owner as MainWindow).showFloatLayer(true);
            }
            else if (this.Owner is DropboxWindow)
            {
                (this.Owner as DropboxWindow).showFloatLayer(true);
            }
        }

        /// <summary>
        /// The close button always means false, after any CloseBtnClickEvent handlers have run.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (this.CloseBtnClickEvent != null)
            {
                this.CloseBtnClickEvent(sender, e);
            }
            this.DialogResult = false;
        }
    }
}
