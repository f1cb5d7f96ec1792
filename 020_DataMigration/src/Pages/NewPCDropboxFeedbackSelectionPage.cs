/*
 * The new PC's page behind the Dropbox window: feedback or back, while DropboxWindow runs the
 * cloud sign-in and guide pages. USBFeedbackPage is this page's copy (its metrics already name
 * "Pages.DropboxFeedbackSelectionPage"), so this page is that page plus the Dropbox window.
 */
using Evritra.DropboxUI;

namespace DataMigration.Pages
{
    public class NewPCDropboxFeedbackSelectionPage : USBFeedbackPage
    {
        private DropboxWindow dropboxWindow;

        /// <summary>Opens the Dropbox window over the main window, or brings the open one forward.</summary>
        public void ShowDropboxWindow()
        {
            if (dropboxWindow != null && dropboxWindow.IsVisible)
            {
                dropboxWindow.Activate();
                return;
            }

            dropboxWindow = new DropboxWindow();
            dropboxWindow.Owner = this.MainWindow;
            dropboxWindow.Closed += (s, e) => dropboxWindow = null;
            dropboxWindow.Show();
        }
    }
}
