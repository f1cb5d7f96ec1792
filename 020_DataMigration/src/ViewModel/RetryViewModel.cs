using DataMigration.Model;
using System.Collections.Generic;
using System.Linq;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The ids of the failed items the user chose to retry, kept until the retry's report has
    /// been read, so that report's figures can be limited to those items. A singleton.
    /// </summary>
    public class RetryViewModel
    {
        private static readonly object _lock = new object();
        private static RetryViewModel _instance;

        public static RetryViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new RetryViewModel());
            }
        }

        public List<string> RetryItemsID { get; set; } = new List<string>();

        public void Reset()
        {
            RetryItemsID = new List<string>();
        }

        /// <summary>True when every retried item is in the success list.</summary>
        public bool AllInSuccessfulList(IEnumerable<ui_FileTransferReportItem> successList)
        {
            HashSet<string> ids = SuccessIds(successList);
            return RetryItemsID.All(ids.Contains);
        }

        /// <summary>How many retried items succeeded.</summary>
        public int CountOfSuccess(IEnumerable<ui_FileTransferReportItem> successList)
        {
            return RetriedItems(successList).Count();
        }

        /// <summary>Bytes of the retried items that succeeded.</summary>
        public long GetTotalRetryItemsSize(IEnumerable<ui_FileTransferReportItem> successList)
        {
            return RetriedItems(successList).Sum(i => i.size);
        }

        private IEnumerable<ui_FileTransferReportItem> RetriedItems(IEnumerable<ui_FileTransferReportItem> successList)
        {
            HashSet<string> retried = new HashSet<string>(RetryItemsID);
            return (successList ?? Enumerable.Empty<ui_FileTransferReportItem>()).Where(i => i != null && retried.Contains(i.ID));
        }

        private static HashSet<string> SuccessIds(IEnumerable<ui_FileTransferReportItem> successList)
        {
            return new HashSet<string>((successList ?? Enumerable.Empty<ui_FileTransferReportItem>()).Where(i => i != null).Select(i => i.ID));
        }
    }
}
