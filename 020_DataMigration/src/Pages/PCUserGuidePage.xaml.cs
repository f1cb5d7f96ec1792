/*
 * Runs a first-start guide page that asks whether usage metrics may be sent. When the page is
 * shown, the bottom window panel is hidden and the consent checkbox is preset, either from the
 * current region or from the choice stored in the registry. Clicking start saves the choice and
 * the first-run flag, then sends the consent event and a start event over the named pipe. Only
 * after that does it swap this page for the transfer method selection page and raise showEnd.
 * Closing the page sends its own close event.
 */
using DataMigration.Model;
using DataMigration.Utilities.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Animation;

namespace DataMigration.Pages
{
    public partial class PCUserGuidePage : PageBase
    {
        /// <summary>
        /// Raised last in start_Click, after the page swap, so handlers see the selection page
        /// already visible; it may have no subscribers.
        /// </summary>
        public event Action showEnd;

        public PCUserGuidePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The panel hidden here is shown again by start_Click.
        /// </summary>
        public override void ShowPage()
        {
            ((MainWindow)this.MainWindow).showWinBottomPanel(false);
            InitCheckBoxAllowMetrics();
            base.ShowPage();
        }
        /// <summary>
        /// While userFirstOperation reads "0" (also the default when the key is absent), the box
        /// follows the region table. After that it follows the saved canSendInfo, so a user who
        /// once left it unchecked sees it unchecked in any region.
        /// </summary>
        private void InitCheckBoxAllowMetrics()
        {
            bool bChecked = false;
            if (RegisterHelper.Instance.ReadKey("userFirstOperation", "0") == "0")
            {
                bChecked = IsPrecheckAllowMetrics();
            }
            else
            {
                bChecked = RegisterHelper.Instance.ReadKey("canSendInfo", "0") == "1";
            }
            ChkBox_AllowMetrics.IsChecked = bChecked;
        }

        private void start_Click(object sender, RoutedEventArgs e)
        {
            // Written before anything else, so later ShowPage calls use the stored choice instead
            // of the region default.
            RegisterHelper.Instance.WriteKey("userFirstOperation", "1");
            string message;
            // IsChecked is nullable; null counts as not allowed.
            if (this.ChkBox_AllowMetrics.IsChecked == true)
            {
                RegisterHelper.Instance.WriteKey("canSendInfo", "1");
                message = MetricsData.Instance.GetEventContent("Features.MainWindow.pcUserGuidePage.AllowMetricsButton", "Pages.MainWindow.pcUserGuidePage", "Enable");
                PublicData.Instance.namedPipeClient.SendMessage(0, message, null);
            }
            else
            {
                RegisterHelper.Instance.WriteKey("canSendInfo", "0");
                message = MetricsData.Instance.GetEventContent("Features.MainWindow.pcUserGuidePage.AllowMetricsButton", "Pages.MainWindow.pcUserGuidePage", "Disable");
                PublicData.Instance.namedPipeClient.SendMessage(0, message, null);
            }
            // The start event is sent after the consent event, whichever choice was made.
            message = MetricsData.Instance.GetEventContent("Features.MainWindow.pcUserGuidePage.StartButton", "Pages.MainWindow.pcUserGuidePage", "");
            PublicData.Instance.namedPipeClient.SendMessage(0, message, null);
            // The page is hidden before the window is restored, so the two pages are not visible
            // together.
            this.HidePage();
            ((MainWindow)this.MainWindow).showWinBottomPanel(true);
            ((MainWindow)this.MainWindow).transferMethodSelectionPage.Visibility = Visibility.Visible;

            if (showEnd != null)
            {
                showEnd();
            }
        }

        /// <summary>
        /// Looks up the current region's GeoId in the table and returns the flag stored there. A
        /// region missing from the table yields false, so the box starts unchecked.
        /// </summary>
        private bool IsPrecheckAllowMetrics()
        {
            Dictionary<int, bool> geoID_IsEU = new Dictionary<int, bool>
            {
                { 244, true },
                { 39, false },
                { 26, true },
                { 46, true },
                { 51, true },
                { 66, true },
				{ 166, true },
                { 185, true },
				{ 187, true },
                { 246, true },
                { 249, true },
                { 32, true },
                { 11, true },
                { 122, true },
				{ 104, true },
				{ 45, true },
				{ 151, true },
                { 134, true },
				{ 237, true },
				{ 12, false },
				{ 113, true },
				{ 111, true },
				{ 167, true },
				{ 183, true },
				{ 201, true },
				{ 215, true },
				{ 227, true },
				{ 251, true },
				{ 23, true },
				{ 37, true },
				{ 205, true },
				{ 42, true },
				{ 203, true },
				{ 242, false },
				{ 14, false },
				{ 21, false },
				{ 35, false },
				{ 59, false },
				{ 75, false },
				{ 61, false },
				{ 67, true },
				{ 84, false },
				{ 94, false },
				{ 98, false },
				{ 109, false },
				{ 110, false },
				{ 117, true },
				{ 118, false },
				{ 147, false },
				{ 176, false },
				{ 177, false },
				{ 191, false },
				{ 193, false },
				{ 200, false },
				{ 271, false },
				{ 143, false },
				{ 212, false },
				{ 108, false },
				{ 209, true },
				{ 217, false },
				{ 221, false },
				{ 77, false },
				{ 223, false },
				{ 235, true }
            };

            bool bChecked = false;
            // The ContainsKey guard keeps an unlisted GeoId from throwing KeyNotFoundException on
            // the indexer.
            if (geoID_IsEU.ContainsKey(RegionInfo.CurrentRegion.GeoId))//GeoId参考https://msdn.microsoft.com/en-us/library/windows/desktop/dd374073.aspx
            {
                bChecked = geoID_IsEU[RegionInfo.CurrentRegion.GeoId];
            }
            return bChecked;
        }

        private void EvritraPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            // Opens the privacy policy address from the resources through the shell, which hands
            // it to the default handler.
            Process.Start(new ProcessStartInfo(Properties.Resources.PrivacyURL));
        }

        private void ChkBox_AllowMetrics_Click(object sender, RoutedEventArgs e)
        {

        }

        public override void ClosePage()
        {
            // The close event is sent before base.ClosePage runs.
            MetricsData.Instance.Send("Features.MainWindow.CloseButton", "Pages.MainWindow.pcUserGuidePage", "");
            base.ClosePage();
        }
    }
}
