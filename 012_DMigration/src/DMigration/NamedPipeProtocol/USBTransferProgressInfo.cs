using System;

namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Progress snapshot for a USB transfer. The derived values are computed on every read from
    /// TotalSize, TransferredSize and Speed.
    /// </summary>
    public class USBTransferProgressInfo
    {
        /// <summary>
        /// 总文件数
        /// </summary>
        public Int64 TotalCount { get; set; }

        /// <summary>
        /// 总文件大小
        /// </summary>
        public Int64 TotalSize { get; set; }

        /// <summary>
        /// 已传输文件数
        /// </summary>
        public Int64 TransferredCount { get; set; }

        /// <summary>
        /// 已传输文件大小
        /// </summary>
        public Int64 TransferredSize { get; set; }

        /// <summary>
        /// 真正地已传输文件大小（过滤掉重新传输的文件）
        /// </summary>
        public Int64 RealTransferredSize { get; set; }

        /// <summary>
        /// 剩余文件大小
        /// </summary>
        public Int64 RemainSize
        {
            get
            {
                // Goes negative if TransferredSize exceeds TotalSize, since nothing clamps it.
                return TotalSize - TransferredSize;
            }
        }

        /// <summary>
        /// 剩余时间(s)
        /// </summary>
        public Int64 RemainTime
        {
            get
            {
                // Truncated to whole seconds, and 0 when Speed is 0. Example: 10485760 bytes left
                // at 3145728 bytes/s gives 3.
                return (Speed != 0) ? (Int64)((RemainSize) / Speed) : 0;
            }
        }

        /// <summary>
        /// 传输进度
        /// </summary>
        public Double Percent
        {
            get
            {
                // A fraction from 0 to 1, not a percentage, and 0 when TotalSize is 0. Example:
                // 512 / 2048 = 0.25.
                return (TotalSize != 0) ? ((double)TransferredSize / (double)TotalSize) : 0;
            }
        }

        /// <summary>
        /// 传输速度(/s)
        /// </summary>
        public Double Speed { get; set; }

        /// <summary>
        /// 进度条刷新时间(s)
        /// </summary>
        public Double CalculatingInterval { get; set; }

    }
}
