/*
 * Keeps a progress page's status and six progress texts as bindable properties, each setter going
 * through MVVM Light's Set, so the view is notified only when a value really differs. The status
 * type is generic, so each subclass brings its own status enum and passes the starting value to
 * the constructor. Subclasses change the status either through the public setter, which also calls
 * subscribers, or through ResetStatus, which only updates bindings; ClearProgress empties the
 * texts before a new run.
 */
using GalaSoft.MvvmLight;
using System;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Status and progress texts of a transfer's progress page, LAN (TransferViewModel) or USB
    /// (USBProgressViewModelBase). Setting Status to a new value raises TransferStatusChangedEvent.
    /// </summary>
    public abstract class ProgressViewModelBase<TStatus> : ViewModelBase
    {
        private TStatus _status;
        /// <summary>
        /// The texts start as empty strings rather than null, the same values ClearProgress puts
        /// back.
        /// </summary>
        private string _timeRemaining = string.Empty;
        private string _timeRemainingNarrator = string.Empty;
        private int _transferPercent;
        private string _transferSize = string.Empty;
        private string _transferSpeed = string.Empty;
        private string _transferItemName = string.Empty;

        /// <summary>
        /// The starting status is written straight to the field, so construction raises neither
        /// PropertyChanged nor TransferStatusChangedEvent.
        /// </summary>
        protected ProgressViewModelBase(TStatus status)
        {
            _status = status;
        }

        public event Action<TStatus> TransferStatusChangedEvent;

        public TStatus Status
        {
            get { return _status; }
            set
            {
                // Set returns false when the new value equals the current one, so assigning the
                // same status twice calls the handlers once.
                if (Set(() => Status, ref _status, value))
                {
                    // Handlers get the new value and run synchronously on the setter's thread
                    // before the setter returns.
                    TransferStatusChangedEvent?.Invoke(value);
                }
            }
        }

        public string TimeRemaining
        {
            get { return _timeRemaining; }
            set { Set(() => TimeRemaining, ref _timeRemaining, value); }
        }

        /// <summary>Spoken form of TimeRemaining for screen readers.</summary>
        public string TimeRemainingNarrator
        {
            get { return _timeRemainingNarrator; }
            set { Set(() => TimeRemainingNarrator, ref _timeRemainingNarrator, value); }
        }

        /// <summary>0..100.</summary>
        public int TransferPercent
        {
            get { return _transferPercent; }
            set { Set(() => TransferPercent, ref _transferPercent, value); }
        }

        /// <summary>"done / total" text.</summary>
        public string TransferSize
        {
            get { return _transferSize; }
            set { Set(() => TransferSize, ref _transferSize, value); }
        }

        public string TransferSpeed
        {
            get { return _transferSpeed; }
            set { Set(() => TransferSpeed, ref _transferSpeed, value); }
        }

        public string TransferItemName
        {
            get { return _transferItemName; }
            set { Set(() => TransferItemName, ref _transferItemName, value); }
        }

        /// <summary>Sets the status without raising TransferStatusChangedEvent.</summary>
        protected void ResetStatus(TStatus status)
        {
            // Bindings to Status still see the change, because Set raises PropertyChanged; only
            // the handlers that react to a status transition are skipped.
            Set(() => Status, ref _status, status);
        }

        /// <summary>Clears the progress texts and percentage for a new transfer.</summary>
        protected void ClearProgress()
        {
            // Each line goes through its setter, so only values that were not already empty or
            // zero raise PropertyChanged; Status is left as it is.
            TimeRemaining = string.Empty;
            TimeRemainingNarrator = string.Empty;
            TransferPercent = 0;
            TransferSize = string.Empty;
            TransferSpeed = string.Empty;
            TransferItemName = string.Empty;
        }
    }
}
