/*
 * Shows a Next button and passes its click on as the parameterless NextEvent, leaving the
 * subscribing owner to decide what happens next.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evritra.DropboxUI
{
    /// <summary>
    /// Interaction logic for SuccessUserControl.xaml
    /// </summary>
    public partial class SuccessUserControl : UserControl
    {
        public event NextEventHandler NextEvent;

        public SuccessUserControl()
        {
            this.InitializeComponent();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // This check lets a click with no subscriber pass without throwing.
            if (NextEvent != null)
            {
                NextEvent();
            }
        }

        public delegate void NextEventHandler();
    }
}
