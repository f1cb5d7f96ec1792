/*
 * Reports a transfer speed to subscribers, either on a BackgroundWorker via EstimateTime or
 * synchronously via SelectedFilesEstimateTime. Both paths pass 0 as the first argument and the
 * last value stored by SelectedFilesTestSpeed, multiplied by 1024, as the second. Both also
 * refresh the adapter speed for LocalIP at most once a minute.
 */
using System;
using System.Windows.Threading;
using System.ComponentModel;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;

namespace DataMigration.Model
{
    public class EstimateTimeMgr
    {
        public delegate void StartEstimateTimeDelegate();
        public StartEstimateTimeDelegate StartEstimateTime;
        public delegate void CheckSpeedCompletedDelegate(double downloadSpeed,double transferSpeed);
        public CheckSpeedCompletedDelegate CheckSpeedCompleted;
        private BackgroundWorker m_EstimateTimeWorker;

        public CheckSpeedCompletedDelegate SelectedFilesSizeCompleted;
        public string LocalIP
        {
            get;
            set;
        }

        private double AdapterSpeed
        {
            get;
            set;
        }

        
        private DateTime LastUpdate
        {
            get;
            set;
        }

        /// <summary>
        /// Stays -1 until SelectedFilesTestSpeed runs, so an estimate made before that reports
        /// -1024.
        /// </summary>
        private double selectedFilesTransferSpeed = -1;
        private double SelectedFilesTransferSpeed
        {
            get { return selectedFilesTransferSpeed; }
            set { selectedFilesTransferSpeed = value; }
        }
        public EstimateTimeMgr()
        {
            m_EstimateTimeWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            m_EstimateTimeWorker.DoWork += new DoWorkEventHandler(EstimateTime_DoWork);
            m_SelectedFilesEstimateTimeWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
        }

        /// <summary>
        /// Runs on a thread-pool thread, so StartEstimateTime and CheckSpeedCompleted handlers must
        /// marshal any UI work themselves. Example: a tested speed of 2.5 is passed on as 2560.
        /// </summary>
        private void EstimateTime_DoWork(object sender, DoWorkEventArgs e)
        {
            
            if (StartEstimateTime != null)
            {
                StartEstimateTime();
            }
            double transferSpeed = this.SelectedFilesTransferSpeed;
            // LastUpdate starts at DateTime.MinValue, so the first run always queries the adapter;
            // later runs query it again only after a minute has passed.
            if (DateTime.Now - LastUpdate > new TimeSpan(0, 1, 0))
            {
                AdapterSpeed = NetworkSpeedHelper.NetworkAdapterSpeed(LocalIP) / 8;
                LastUpdate = DateTime.Now;
            }
            if (CheckSpeedCompleted != null)
            {
                CheckSpeedCompleted(0, transferSpeed * 1024);
            }
        }

        /// <summary>
        /// Runs the speed test synchronously on the caller's thread.
        /// </summary>
        public void SelectedFilesTestSpeed()
        {
            this.SelectedFilesTransferSpeed = ViewModelLocator.NewPCTransferEx.DoSpeedTest();
        }

        BackgroundWorker m_SelectedFilesEstimateTimeWorker;
        public void SelectedFilesEstimateTime()
        {
            if (DateTime.Now - LastUpdate > new TimeSpan(0, 1, 0))
            {
                AdapterSpeed = NetworkSpeedHelper.NetworkAdapterSpeed(LocalIP) / 8;
                LastUpdate = DateTime.Now;
            }
            if (SelectedFilesSizeCompleted != null)
            {
                SelectedFilesSizeCompleted(0, this.SelectedFilesTransferSpeed * 1024);
            }
        }

        /// <summary>
        /// Estimate Time
        /// </summary>
        public void EstimateTime()
        {
            // A request made while the worker is still running is dropped, not queued.
            if (!m_EstimateTimeWorker.IsBusy)
            {

                m_EstimateTimeWorker.RunWorkerAsync();
            }
        }
    }
}
