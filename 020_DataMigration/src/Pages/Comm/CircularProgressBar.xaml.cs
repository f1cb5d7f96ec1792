/*
 * An endless spinner: an open arc turning once a second while it is loaded. The Dropbox guide page
 * shows one beside each install step that is running.
 */
using System.Windows.Controls;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// CircularProgressBar.xaml 的交互逻辑
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
