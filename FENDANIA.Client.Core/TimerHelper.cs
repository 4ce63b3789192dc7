/*
 * Wraps a System.Threading.Timer that calls the given callback on a thread-pool thread every
 * Period milliseconds while Enable is true. IsOnTimer is true while a callback is running, and
 * Dispose stops and releases the timer.
 */
using System;
using System.Threading;

namespace FENDANIA.Client.Core
{
    public class TimerHelper : IDisposable
    {
        private int period = -1;

        public int Period
        {
            get { return period; }
            set
            {
                // Setting Period while enabled reapplies it at once; a value of zero or less then
                // stops the timer and clears Enable.
                period = value;
                if (enable)
                    Enable = true;
            }
        }

        private Timer _timer;
        private readonly TimerCallback _callback;
        private bool enable;

        public bool Enable
        {
            get => enable && _timer != null;
            set
            {
                // Change(period, period) fires first after one period and then every period. With
                // the default period of -1, enabling does nothing.
                if (value && _timer != null && period > 0)
                {
                    _timer.Change(period, period);
                    enable = true;
                }
                else if (enable)
                {
                    _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                    enable = false;
                }
            }
        }

        bool isOnTimer;

        public bool IsOnTimer => isOnTimer;

        public TimerHelper(TimerCallback callback)
        {
            _callback = callback;
            // Created stopped (due time Timeout.Infinite); Enable starts it.
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void OnTimer(object state)
        {
            isOnTimer = true;
            try
            {
                _callback.Invoke(state);
            }
            finally
            {
                isOnTimer = false;
            }
        }

        private bool disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Enable = false;
                    _timer?.Dispose();
                    _timer = null;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
