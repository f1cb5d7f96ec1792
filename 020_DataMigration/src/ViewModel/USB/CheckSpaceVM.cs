using GalaSoft.MvvmLight;

namespace DataMigration.ViewModel.USB
{
    /// <summary>
    /// The USB backup's space check, part of USBFileChooseVM. Nothing reads it yet: the page that
    /// would show the selected size against the drive's free space is missing.
    /// </summary>
    public class CheckSpaceVM : ViewModelBase
    {
    }
}
