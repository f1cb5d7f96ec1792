/*
 * Parameters for creating a session: its ID, account, extra information, recover category and item
 * list, plus the inherited cancel flag.
 */
using CommonModel;
using DataMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using System.Collections.Generic;

namespace MigrationTool.Transfer.Services
{
    internal class CreateNewSessionActionParam : AsyncController
    {
        public string SessionID { get; set; }

        public string SessionAccount { get; set; }
        public string ExtraInfo { get; set; }

        public RecoverCategory RecoverCategory { get; set; }

        public List<ItemContent> ItemList { get; set; }
    }
}
