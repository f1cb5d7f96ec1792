/*
 * Shows one status line under a form. The text uses a warning brush by default or a success brush
 * on request. A warning icon appears only when the text equals the localized
 * internet-disconnection string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvvoVik.View.Controls
{
    /// <summary>
    /// Interaction logic for MessageForUserCtrl.xaml
    /// </summary>
    public sealed partial class MessageForUserCtrl : UserControl
    {
        /// <summary>
        /// Both brushes are built once per control and reused for every message.
        /// </summary>
        private SolidColorBrush mSolidColorBrushForErrorInfo = new SolidColorBrush(Color.FromArgb(255, 240, 105, 0));
        private SolidColorBrush mSolidColorBrushForOkInfo = new SolidColorBrush(Color.FromArgb(255, 0, 130, 130));
        public MessageForUserCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empty or null text returns at once and leaves the last message on screen. Otherwise the
        /// icon is hidden first, so it reappears only if this message is the disconnection text.
        /// That comparison is culture-sensitive and needs the whole string to match.
        /// </summary>
        public void SetMessageText(string text, bool bSuccessColor=false)
        {
            if (String.IsNullOrEmpty(text))
            {
                return;
            }
            SetWarnVisibility(false);

            this.errorInfo.Text = text;
            this.errorInfo.Visibility = Visibility.Visible;
            if(bSuccessColor)
            {
                SetMessageSuccessColor();
            }
            else
            {
                SetMessageWarnColor();
            }

            string strInternetDisConnection = StringLoader.Instance.GetInternetDisconnection();
            if (text.CompareTo(strInternetDisConnection) == 0)
            {
                ShowInternetConntectionError();//Internet Connection Error HERE!!
            }
        }
        
        /// <summary>
        /// Leaves errorInfo visible with empty text and keeps its last color.
        /// </summary>
        public void ClearMessageText()
        {
            SetWarnVisibility(false);
            this.errorInfo.Text = "";
        }

        private void ShowInternetConntectionError()
        {
            this.SetWarnVisibility(true);
        }

        private void SetWarnVisibility(bool bVisi)
        {
            if (bVisi)
            {
                this.WarnIcon.Visibility = Visibility.Visible;
            }
            else
            {
                this.WarnIcon.Visibility = Visibility.Collapsed;
            }
        }

        private void SetMessageSuccessColor()
        {
           this.errorInfo.Foreground = mSolidColorBrushForOkInfo;
        }

        private void SetMessageWarnColor()
        {
            this.errorInfo.Foreground = mSolidColorBrushForErrorInfo;
        }

    }
}
