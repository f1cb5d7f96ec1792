/*
 * One entry of a backup batch list: its id, name, byte length, origin and a nullable Checked flag.
 */
using System;

namespace DMigration.NamedPipeProtocol
{
    public class BackupBatchList_Item
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public Int64 Length { get; set; }
        public string From { get; set; }
        public Boolean? Checked { get; set; }
    }
}
