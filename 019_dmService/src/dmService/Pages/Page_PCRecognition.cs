/*
 * Resets the new-PC discovery and transfer pages and both transfer view models whenever the
 * recognition page is shown. It then searches for backup session headers unless a one-shot flag in
 * PublicData suppresses that search. It also records the chosen migration mode.
 */
using DataMigration;
using DataMigration.Model;

namespace dmService.Pages
{
    public class Page_PCRecognition: Page_Base
    {
        private static Page_PCRecognition instance = null;

        public static Page_PCRecognition Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_PCRecognition();
                        }
                    }
                }
                return instance;
            }
        }

        public override void ShowPage()
        {   
            dmService.Pages.New.Page_NewPCDiscovery.Instance.Reset();
            dmService.Pages.New.Page_NewPCTransfer.Instance.Reset();

            DataMigration.ViewModel.ViewModelLocator.NewPCTransferEx.ResetCommand.Execute(null);
            DataMigration.ViewModel.ViewModelLocator.OldPCTransfer.ResetCommand.Execute(null);

            // isSearchInLoginEvent suppresses exactly one search: it is cleared here, so the next
            // ShowPage searches again.
            if (PublicData.Instance.isSearchInLoginEvent)
            {
                PublicData.Instance.isSearchInLoginEvent = false;                
            }
            else
            {
                dmService.Pages.New.Page_NewPCTransfer.Instance.SearchBackupSessionHeader(false);
            }            
        }

        public void SetMigrateMode(MIGRATE_MODE mMode)
        {
            PublicData.Instance.PCType_Current = mMode;
        }

    }
}
