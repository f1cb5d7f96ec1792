/*
 * Relays install-status notifications from the shared transfer view model to the pipe client while
 * the page is shown. The constructor runs once through the lazily created singleton; it subscribes
 * to the pipe-disconnected event and sets DataContext to the view model. ShowPage subscribes to
 * PropertyChanged and asks the view model for the old PC's install status, and HidePage
 * unsubscribes.
 */
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using dmService.Model;
using System.ComponentModel;
using System.Windows;

namespace dmService.Pages.New
{
    public class Page_NewPCPeerChoose : Page_Base
    {
        #region singlton
        private static Page_NewPCPeerChoose _instance;

        public static Page_NewPCPeerChoose Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)  //判断是否已创建该对象的实例
                        {
                            _instance = new Page_NewPCPeerChoose();
                        }
                    }
                }
                return _instance;
            }
        }

        private Page_NewPCPeerChoose()
        {
            GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            this.DataContext = ViewModelLocator.NewPCTransferEx;
        }
        #endregion

        /// <summary>
        /// Three property names map to messages: the status-changed name sends the current status
        /// as text, and the two failure names send "old" or "new". All other names are ignored.
        /// </summary>
        private void NewPCTransferEx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var nvm = this.DataContext as NewPCTransferExViewModel;
            if (nvm == null)
            {
                return;
            }

            if(e.PropertyName == "DropboxInstallStatusChanged")
            {
                var status = nvm.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.DropboxInstallStatus, status.ToString());
            }

            if (e.PropertyName == "OldPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.DropboxInstallFailed, "old");
            }

            if (e.PropertyName == "NewPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.DropboxInstallFailed, "new");
            }

        }

        private void Instance_PipeDisconnected()
        {
        }

        public override void ShowPage()
        {
            // The subscription is made before the fetch, so a notification raised by the fetch is
            // relayed to the client.
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;

            var nvm = this.DataContext as NewPCTransferExViewModel;
            if (nvm == null)
            {
                // If DataContext is not the view model, the page returns without running the fetch
                // or base.ShowPage.
                return;
            }

            nvm.FetchOldPCDropboxInstallStatus();

            base.ShowPage();
        }

        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            // Unsubscribing here stops notifications from reaching the pipe while another page is
            // shown.
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            base.HidePage();
        }
    }
}
