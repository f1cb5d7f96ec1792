/*
 * Four on/off category flags for a transfer view. Each flag reads false until it is set.
 */
namespace CommonModel.Models
{
    public class TransferViewCategoryState
    {
        public bool RecentFilesState { get; set; }
        public bool SystemFolderFileState { get; set; }
        public bool IEState { get; set; }
        public bool SettingState { get; set; }
    }
}
