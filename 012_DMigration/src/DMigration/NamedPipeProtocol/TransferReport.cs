/*
 * Report types for a transfer. TransferReportDetail keeps separate lists of succeeded and failed
 * items. TransferReportFragment carries part of the report's items, with a flag that marks the
 * last fragment. TransferReportSummary holds the totals and counts.
 */
using System;
using System.Collections.Generic;

namespace DMigration.NamedPipeProtocol
{
    public class TransferReportDetail
    {
        /// <summary>
        /// Both lists start empty rather than null, so items can be added right after construction.
        /// </summary>
        public TransferReportDetail()
        {
            FileItemsSuccess = new List<FileTransferReportItem>();
            FileItemsFailed = new List<FileTransferReportItem>();
        }

        public List<FileTransferReportItem> FileItemsSuccess { get; set; }
        public List<FileTransferReportItem> FileItemsFailed { get; set; }
    }

    public class TransferReportFragment
    {
        public TransferReportFragment()
        {
            FileItems = new List<FileTransferReportItem>();
        }

        /// <summary>
        /// Creates a fragment with an empty item list and IsEndPackage set to false. Until
        /// IsEndPackage is set to true, IsFromRetrySession reads null.
        /// </summary>
        public static TransferReportFragment Create(bool isSuccess, Int64 total)
        {
            return new TransferReportFragment() { IsSuccess = isSuccess, Total = total, IsEndPackage = false};
        }

        private Boolean? _isFromRetrySession = null;

        public Boolean? IsFromRetrySession
        {
            get
            {
                // The stored value is exposed only on the end package. For example, set
                // IsFromRetrySession to true while IsEndPackage is false, and a read returns null.
                // Set IsEndPackage to true, and the read returns true. Because the setter always
                // stores the value, the order in which the two properties are set does not matter.
                return IsEndPackage ? _isFromRetrySession : null;
            }

            set
            {
                _isFromRetrySession = value;
            }
        }

        public List<FileTransferReportItem> FileItems { get; set; }
        public Boolean IsSuccess { get; set; }
        public Int64 Total { get; set; }
        public Boolean IsEndPackage { get; set; }
    }

    public class TransferReportSummary
    {
        public TransferReportSummary()
        {
        }

        public Int64 TotalTime { get; set; }
        public Int64 TotalFileSize { get; set; }
        public Int64 TotalFileCount { get; set; }
        public Int64 SuccessFileCount { get; set; }
        public Int64 FailedFileCount { get; set; }

        public Int64 SettingCount { get; set; }
        public Int64 SuccessSettingCount { get; set; }
        public Int64 FailedSettingCount { get; set; }
        public Int64 IECount { get; set; }
    }
}
