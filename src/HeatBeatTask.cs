/*
 * Runs a BusyTimer alongside a task lifecycle inherited from TaskBase. When the inherited Started
 * event fires, the heartbeat starts at once, and each timer tick is passed on as
 * HeatBeatWhenStarted. StartHeartBeat and StopHeartBeat share one lock and a stopped flag, so
 * repeated calls change nothing. Disposal or finalization disposes the timer.
 */
using Lib.Base;
using System;

namespace Lib.Tasks
{
    public class HeatBeatTask : TaskBase, IDisposable
    {
        private readonly BusyTimer _t;
        /// <summary>
        /// True while the timer is stopped. It starts as true, so the first StartHeartBeat call is
        /// the one that starts the timer.
        /// </summary>
        private volatile bool _tStoped;

        public HeatBeatTask(bool canDispatch, int heatBeatIntervalMs, TaskStatus taskStatus) : base(taskStatus, canDispatch)
        {
            _t = new BusyTimer(heatBeatIntervalMs);
            _t.Elapsed += _t_Elapsed;
            Started += HeatBeatTask_Started;

            _tStoped = true;
        }

        ~HeatBeatTask()
        {
            Dispose(false);
        }

        public string P1 { get; set; }

        public event EventHandler HeatBeatWhenStarted;

        private readonly object _lockObj_StartStop = new object();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void StartHeartBeat(bool isImmediately)
        {
            lock (_lockObj_StartStop)
            {
                // Only a stopped timer is started, so a second call while it runs leaves the timer
                // as it is.
                if (_tStoped)
                {
                    _tStoped = false;
                    _t.Start(isImmediately);
                }
            }
        }

        public void StopHeartBeat()
        {
            lock (_lockObj_StartStop)
            {
                if (!_tStoped)
                {
                    _tStoped = true;
                    _t.Stop();
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            _t.Dispose();
        }

        private void HeatBeatTask_Started(object sender, EventArgs e)
        {
            StartHeartBeat(true);
        }

        private void OnHeatBeatWhenStarted()
        {
            HeatBeatWhenStarted?.Invoke(this, EventArgs.Empty);
        }

        private void _t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            OnHeatBeatWhenStarted();
        }
    }
}
