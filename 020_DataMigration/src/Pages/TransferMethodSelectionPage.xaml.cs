/*
 * Lets the user choose between USB and WLAN transfer. Focusing either panel records that choice in
 * the shared view model. A click, or a Return or Space key press, on a panel or the Next button
 * reads the recorded choice, sends a metrics event for it and raises TransferMethodeSelectedEvent.
 * Showing and closing the page each send a metrics event before the base behaviour runs.
 */
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using System;
using System.Windows;
using System.Windows.Input;
using DataMigration.Model;


namespace DataMigration.Pages
{
    /// <summary>
    /// TransferMethodSelectionPage.xaml 的交互逻辑
    /// </summary>
    public partial class TransferMethodSelectionPage
    {
        /// <summary>
        /// Shared singleton: the focus handlers write CurTransferMethod and SelectTransferMethod
        /// only reads it, so the reported method is whatever value it holds at that moment.
        /// </summary>
        readonly TransferMethodSelectionViewModel methodSelectionVm = TransferMethodSelectionViewModel.GetInstance();
        public TransferMethodSelectionPage()
        {
            InitializeComponent();
        }

        public override void ShowPage()
        {
            MetricsData.Instance.Send("Pages.TransferMethodSelectionPage", "Pages.MainWindow");

            base.ShowPage();
        }

        #region 事件

        /// <summary>
        /// Raised only from SelectTransferMethod with the method read from the view model; with no
        /// subscriber, selecting just sends the metrics event.
        /// </summary>
        public event Action<TransferMethod> TransferMethodeSelectedEvent;

        #endregion

        /// <summary>
        /// “下一步”按钮的事件处理方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextButtonClick(object sender, RoutedEventArgs e)
        {
            // The Next button sets no method itself; it confirms whichever value the panel focus
            // handlers last stored.
            SelectTransferMethod();
        }

        /// <summary>
        /// “USB数据线”按钮的鼠标左键单击事件处理方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USB_CheckedClick(object sender, MouseButtonEventArgs e)
        {
            SelectTransferMethod();
        }

        private void WiFiChecked_Click(object sender, MouseButtonEventArgs e)
        {
            SelectTransferMethod();
        }

        private void WiFiChecked_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return and Space confirm; any other key is ignored here.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                SelectTransferMethod();
            }
        }

        private void WiFiPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // Focus only records WLAN; nothing is sent or raised until a click, key press or Next.
            methodSelectionVm.CurTransferMethod = TransferMethod.WLAN;
        }

        /// <summary>
        /// “USB数据线”按钮的键盘按键按下事件处理方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USBChecked_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                SelectTransferMethod();
            }
        }

        /// <summary>
        /// USB Panel 获得焦点
        /// </summary>
        private void USBPanel_OnGotFocus(object sender, RoutedEventArgs e)
        {
            methodSelectionVm.CurTransferMethod = TransferMethod.USB;
        }

        /// <summary>
        /// 选择传输方式
        /// </summary>
        private void SelectTransferMethod()
        {           
            // Read once so the metrics branch and the event see the same value.
            var curTransferMethod = methodSelectionVm.CurTransferMethod;
            // A value other than WLAN or USB sends no metrics event but is still passed to
            // subscribers.
            if (curTransferMethod == TransferMethod.WLAN)
            {
                MetricsData.Instance.Send("Features.TransferMethodSelection.WiFi_Button", "Pages.TransferMethodSelectionPage");
            }
            else if(curTransferMethod == TransferMethod.USB)
            {
                MetricsData.Instance.Send("Features.TransferMethodSelection.USB_Button", "Pages.TransferMethodSelectionPage");
            }
            
            TransferMethodeSelectedEvent?.Invoke(curTransferMethod);
        }

        public override void ClosePage()
        {
            // Sent before base.ClosePage so the close is recorded while the page is still active.
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.TransferMethodSelectionPage");

            base.ClosePage();
        }
    }
}
