/*
 * Holds the state shared by a download manager: a synchronized session queue, two auto-reset
 * events for task and control signalling, a control status that starts as Continue, a background
 * worker, and a shutdown flag. Only the constructor sets IsShutdown to false, and Shutdown can
 * only set it to true.
 */
using System.ComponentModel;
using System.Threading;
using System.Collections;

namespace MigrationTool.Transfer.Download
{
    internal class DownloadManagerState
    {
        private AutoResetEvent mTaskSignal;
        private AutoResetEvent mControlSignal;

        public DownloadManagerState()
        {
            // Queue.Synchronized wraps the queue so several threads can enqueue and dequeue
            // sessions without extra locking.
            SessionQueue = Queue.Synchronized(new Queue());
            mTaskSignal = new AutoResetEvent(false);
            mControlSignal = new AutoResetEvent(false);
            ControlStatus = ControlStatus.Continue;
            TransferThread = new BackgroundWorker();
            IsShutdown = false;
        }

        public BackgroundWorker TransferThread { get; private set; }
        public ControlStatus ControlStatus { get; set; }
        public AutoResetEvent TaskSignal
        {
            get
            {
                return mTaskSignal;
            }
        }
        public AutoResetEvent ControlSignal
        {
            get
            {
                return mControlSignal;
            }
        }
        public bool IsShutdown { get; private set; }
        public Queue SessionQueue { get; }

        public void Shutdown()
        {
            IsShutdown = true;
        }
    }
}
