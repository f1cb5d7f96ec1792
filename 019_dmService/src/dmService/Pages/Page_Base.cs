using DMigration.NamedPipeProtocol;
using NLog;
using DataMigration;

namespace dmService.Pages
{
    /// <summary>
    /// Base for service-side pages; the user interface drives each one through show, hide and
    /// close.
    /// </summary>
    public class Page_Base
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One lock object shared by every derived page's singleton getter.
        /// </summary>
        protected static object locker = new object();

        protected object DataContext { get; set; }
        /// <summary>
        /// Show this page or do action, not use Parameter
        /// </summary>
        public virtual void ShowPage()
        {
        }

        /// <summary>
        /// Close the page
        /// </summary>
        public virtual void ClosePage()
        {
        }

        /// <summary>
        /// Hide page
        /// </summary>
        public virtual void HidePage()
        {
        }
    }
}
