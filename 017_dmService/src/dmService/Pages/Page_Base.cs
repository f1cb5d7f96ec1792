/*
 * Base for the service-side pages. It provides no-op ShowPage, ClosePage and HidePage for
 * subclasses to override, a per-page DataContext holding its view model, and one static lock
 * shared by every subclass singleton.
 */
using System.Windows;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using System.Windows.Threading;

namespace dmService.Pages
{
    public class Page_Base
    {
        public virtual void ShowPage()
        {
        }

        public virtual void ClosePage()
        {
        }

        public virtual void HidePage()
        {
        }

        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        protected object DataContext { get; set; }
        protected static object locker = new object();
    }
}
