/*
 * Returns the migration flow to its starting point when the recognition page is shown, and records
 * the chosen migration mode in PublicData. ShowPage resets the new-PC discovery and transfer pages
 * and both transfer view models. It then starts a backup session header search, unless a login
 * event has already done one.
 */
using DataMigration;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.ViewModel;
using dmService.Pages.New;

namespace dmService.Pages
{
    public class Page_PCRecognition : Page_Base
    {
        private static Page_PCRecognition instance;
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
        public void SetMigrateMode(MIGRATE_MODE mMode)
        {
            PublicData.Instance.PCType_Current = mMode;
        }  
        public override void ShowPage()
        {
            Page_NewPCDiscovery.Instance.Reset();
            Page_NewPCTransfer.Instance.Reset();

            ViewModelLocator.NewPCTransferEx.ResetCommand.Execute(null);
            ViewModelLocator.OldPCTransfer.ResetCommand.Execute(null);

            // isSearchInLoginEvent is a one-shot flag: it suppresses a single search and is then
            // cleared, so the next ShowPage searches again.
            if (DataMigration.Model.PublicData.Instance.isSearchInLoginEvent)//invoke by login event, not invoke search again.
            {
                DataMigration.Model.PublicData.Instance.isSearchInLoginEvent = false;
            }
            else
            {
                Page_NewPCTransfer.Instance.SearchBackupSessionHeader(false);
            }
        }
    }
}
