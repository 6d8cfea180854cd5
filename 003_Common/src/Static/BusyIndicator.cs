/*
 * Tracks a busy flag that raises PropertyChanged on change and resets itself through a one-shot
 * timer once Constants.LoadingMaxDuration passes.
 */
using System.ComponentModel;
using System.Threading;

namespace Common.Static
{
    public class BusyIndicator  : INotifyPropertyChanged
    {
        private bool _isBusy;
        private Timer timerLoading;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (value)
                {
                    // A period of 0 makes the timer fire once; this runs before the equality
                    // check, so it runs even when the value is unchanged.
                    timerLoading = new Timer(LoadingTooLong, null, Constants.LoadingMaxDuration, 0);
                }
                else if (timerLoading != null)
                {
                    // Passing -1 for both arguments means Timeout.Infinite, which stops the
                    // pending callback.
                    timerLoading.Change(-1, -1);
                }
                if (_isBusy == value)
                    return;
                _isBusy = value;
                OnPropertyChanged();
            }
        }
        void LoadingTooLong(object stateInfo)
        {
            // This runs on a thread-pool thread, so PropertyChanged is raised there.
            IsBusy = false;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
