using System.Windows.Controls;
using Evritra.DropboxAPI;

namespace Evritra.DropboxUI
{
    /// <summary>The Dropbox sign-up form (e-mail, password twice, names, terms).</summary>
    public partial class SignUpUserControl : UserControl
    {
        public delegate void EventHandler();
        public delegate void SignUpEventHandler(DropboxAgent.SignUpResult result);
        public delegate void SignUpClickEventHandler(bool? isValid);

        public event SignUpEventHandler SignUpEvent;
        public event EventHandler SignInEvent;
        public event SignUpClickEventHandler SignUpClickEvent;
        public event EventHandler SignUpStartEvent;

        public string Email { get; set; }
        public string SecurityText { get; set; }
        public string DropboxSpaceDesc { get; set; }

        public void ClearInputInformation()
        {
        }
    }
}
