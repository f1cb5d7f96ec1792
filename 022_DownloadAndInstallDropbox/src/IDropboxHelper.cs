/*
 * Declares three readable and settable flags plus a parameterless CreateAccount method for
 * implementers to supply.
 */
namespace DownloadAndInstallDropbox
{
    internal interface IDropboxHelper
    {
        bool IsEvritraDevice { get; set; }
        bool IsDateValid { get; set; }
        bool IsValidForDropbox { get; set; }
        void CreateAccount();
    }
}
