using System.Collections.Generic;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Model
{
    /// <summary>
    /// Code of an answer to a file-list or file-selection request.
    /// </summary>
    public enum CmdResp
    {
        OK = 0,
        PENDING = 1,
        PARM_ERROR = 2,
    }
}

namespace DataMigration.Model.CmdParam
{
    // Each travels as its JSON (JsonHelper's ToJson and FromJson).

    /// <summary>
    /// The new PC asks for the children of one item of the old PC's file tree (none: the
    /// categories).
    /// </summary>
    public class FileListRequest
    {
        public string ID { get; set; }

        public CoreCategoryType Category { get; set; }

        public static FileListRequest FromJson(string json)
        {
            return JsonHelper.FromJson<FileListRequest>(json);
        }
    }

    public class FileListResponse
    {
        public int Code { get; set; }

        public string ID { get; set; }

        public CoreCategoryType Category { get; set; }

        public IEnumerable<FileList_Item> Children { get; set; }

        public static FileListResponse FromJson(string json)
        {
            return JsonHelper.FromJson<FileListResponse>(json);
        }
    }

    /// <summary>
    /// The new PC checks or unchecks one item of the old PC's file tree.
    /// </summary>
    public class FileSelectRequest
    {
        public string ID { get; set; }

        public CoreCategoryType Category { get; set; }

        public bool Checked { get; set; }

        public static FileSelectRequest FromJson(string json)
        {
            return JsonHelper.FromJson<FileSelectRequest>(json);
        }
    }

    /// <summary>
    /// The selection as the old PC sees it after a change: sizes and counts of what is chosen.
    /// </summary>
    public class FileSelectResponse
    {
        public int Code { get; set; }

        public string ID { get; set; }

        public CoreCategoryType Category { get; set; }

        public bool Checked { get; set; }

        public long Size { get; set; }

        public long Count { get; set; }

        public long FileSelectSize { get; set; }

        public long QuickSelectSize { get; set; }

        public long SystemSettingsSize { get; set; }

        public string CheckSpaceInfo { get; set; }

        public static FileSelectResponse FromJson(string json)
        {
            return JsonHelper.FromJson<FileSelectResponse>(json);
        }
    }
}
