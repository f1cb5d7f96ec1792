/*
 * Records which side of the migration this machine plays by writing the chosen peer type to the
 * shared PublicData. Page_OldPCDiscovery later reads PeerType_Current to decide whether to restart
 * broadcasting. Instance is created lazily under the lock from Page_Base.
 */
using DataMigration;
using DataMigration.Model;
using DataMigration.ViewModel;
using DataMigration.Utilities;

namespace dmService.Pages
{
    public class Page_PCPeerChoose : Page_Base
    {
        private static Page_PCPeerChoose instance;
        public static Page_PCPeerChoose Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_PCPeerChoose();
                        }
                    }
                }
                return instance;
            }
        }
        public void SetPCPeerType(MIGRATE_PEER_TYPE mType)
        {
            PublicData.Instance.PeerType_Current = mType;
        }
    }
    
}
