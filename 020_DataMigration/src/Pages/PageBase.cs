using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataMigration.Pages;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Model
{
    /// <summary>
    /// A wizard page: a control the host window shows and hides in place. Navigation goes through
    /// the host's Navigator, which knows the order of the pages in the current flow.
    /// </summary>
    public class PageBase : UserControl
    {
        public static NLog.Logger Logger { get { return LogHelper.Logger; } }

        /// <summary>The window that hosts the page (MainWindow, or DropboxWindow for the new PC's cloud pages).</summary>
        public Window MainWindow { get; set; }

        public Navigator Navigator { get; set; }

        public bool CanGoBack { get; set; }

        public PageProgressStatus status { get; set; }

        /// <summary>The message boxes the page has open, closed when it leaves.</summary>
        public List<PCMsgDlg> dialogCollection = new List<PCMsgDlg>();

        public PageBase()
        {
            Visibility = Visibility.Collapsed;
        }

        public virtual void ShowPage()
        {
            Visibility = Visibility.Visible;
        }

        public virtual void HidePage()
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>The host window is closing.</summary>
        public virtual void ClosePage()
        {
        }

        /// <summary>The user signed out of the account.</summary>
        public virtual void LoginOut()
        {
        }

        /// <summary>
        /// The host's back button: a page without an override goes back one page. The pages'
        /// overrides move the navigator themselves, so base.GoBack from one of them moves nothing.
        /// </summary>
        public virtual void GoBack()
        {
            if (GetType().GetMethod(nameof(GoBack)).DeclaringType == typeof(PageBase))
                PrePage();
        }

        public virtual void DisableControls(bool disable)
        {
            IsEnabled = !disable;
        }

        public void GoToPage(PageBase page)
        {
            Navigator.GoToPage(page);
        }

        public void NextPage()
        {
            Navigator.Next();
        }

        public void PrePage()
        {
            Navigator.Back();
        }

        public void PrePrePage()
        {
            Navigator.Back(2);
        }

        public void FirstPage()
        {
            Navigator.First();
        }
    }

    /// <summary>
    /// Shows one page of a host window at a time. The host sets the pages of the current flow in
    /// order (Flow); Next and Back move along it, GoToPage jumps to any page.
    /// </summary>
    public class Navigator
    {
        public List<PageBase> Flow { get; } = new List<PageBase>();

        public PageBase Current { get; private set; }

        /// <summary>Raised before Next, Back or First reads Flow, so the host can bring it up to date.</summary>
        public event Action Moving;

        /// <summary>Raised when a page has been shown.</summary>
        public event Action<PageBase> PageShown;

        public void GoToPage(PageBase page)
        {
            if (page == null || page == Current)
                return;
            PageBase previous = Current;
            Current = page;
            if (previous != null)
                previous.HidePage();
            page.ShowPage();
            PageShown?.Invoke(page);
        }

        public void Next()
        {
            Moving?.Invoke();
            int index = Flow.IndexOf(Current);
            if (index + 1 < Flow.Count)
                GoToPage(Flow[index + 1]);
        }

        public void Back(int steps = 1)
        {
            Moving?.Invoke();
            int index = Flow.IndexOf(Current);
            if (index - steps >= 0)
                GoToPage(Flow[index - steps]);
        }

        public void First()
        {
            Moving?.Invoke();
            if (Flow.Count > 0)
                GoToPage(Flow[0]);
        }
    }
}
