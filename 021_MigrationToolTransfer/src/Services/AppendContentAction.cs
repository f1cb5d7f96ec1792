/*
 * Parameters for appending item contents to a session, with the cancel flag inherited from
 * AsyncController.
 */
using System.Collections.Generic;
using MigrationTool.Transfer.Channels.UnsecureProtocol;

namespace MigrationTool.Transfer.Services
{
    public class AsyncController
    {
        public bool cancel { get; set; }
    }

    internal class AppendContentActionParam : AsyncController
    {
        public string SessionID { get; set; }

        public List<ItemContent> ItemList { get; set; }
    }
}
