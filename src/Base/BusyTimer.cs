using System;
using System.Threading;
using System.Timers;
using Timer = System.Threading.Timer;

namespace Lib.Base {
    /// <summary>
    /// Raises Elapsed every interval on a pool thread while started. Can be stopped and started
    /// again any number of times.
    /// </summary>
    public class BusyTimer : IDisposable {
        private readonly int _intervalMs;
        private readonly Timer _timer;

        public BusyTimer(int intervalMs) {
            _intervalMs = intervalMs;
            _timer = new Timer(_ => Elapsed?.Invoke(this, new ElapsedEventArgs(DateTime.Now))
                , null, Timeout.Infinite, Timeout.Infinite);
        }

        public event ElapsedEventHandler Elapsed;

        /// <summary>
        /// The first tick comes at once when isImmediately is true, else after one interval.
        /// </summary>
        public void Start(bool isImmediately) {
            _timer.Change(isImmediately ? 0 : _intervalMs, _intervalMs);
        }

        public void Stop() {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose() {
            _timer.Dispose();
        }
    }
}
