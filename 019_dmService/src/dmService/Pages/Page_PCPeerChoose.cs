/*
 * Records the chosen peer type in shared PublicData, where Page_OldPCReady.ShowPage reads it to
 * decide whether to start broadcasting.
 */
using DataMigration;
using DataMigration.Model;

namespace dmService.Pages
{
    public class Page_PCPeerChoose : Page_Base
    {
        private static Page_PCPeerChoose instance = null;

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

        /// <summary>
        /// Overwrites the previous choice; the value is stored as given.
        /// </summary>
        public void SetPCPeerType(MIGRATE_PEER_TYPE mType)
        {
            PublicData.Instance.PeerType_Current = mType;
        }       
    }
}
