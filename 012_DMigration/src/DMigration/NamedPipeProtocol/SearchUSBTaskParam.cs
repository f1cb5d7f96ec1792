/*
 * Parameters for a USB search: a session id and a list of root paths.
 */
using System.Collections.Generic;

namespace DMigration.NamedPipeProtocol
{
    public class SearchUSBTaskParam
    {
        public string SessionID;
        public List<string> USBRootPathList;
    }
}
