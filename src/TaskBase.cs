/*
 * Implements a lock-guarded lifecycle state machine for a task that raises change notifications
 * and lets subscribers run async work during each transition. Each Try method takes _actionlock
 * and checks Status against a transition table. It then moves to an in-progress status and awaits
 * the matching async event, ending in the target status or in Faulted if the handler left an
 * exception in its args. SetStatus validates every step through the CanChangeTo predicates, and
 * InnerSetStatus recomputes the Can flags before publishing Status. The non-Try Async wrappers
 * retry every 100 ms until their transition is accepted.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Lib.Base.AsyncLock;
using JetBrains.Annotations;
// ReSharper disable NotAccessedVariable
namespace Lib.Tasks {
    public class TaskBase : INotifyPropertyChanged {
        /// <summary>
        /// Serializes every transition method, and stays held across awaited event handlers, so
        /// only one state change for this task runs at a time.
        /// </summary>
        private readonly AsyncLock _actionlock = new AsyncLock();
        /// <summary>
        /// Delay between retries in SafeAction while a transition is not yet allowed.
        /// </summary>
        private const int _retryIntervalMs = 100;
        private bool _canCanceling;
        private bool _canPausing;
        private bool _canPrepareToStarting;
        private bool _canRemove;
        /// <summary>
        /// Passed to Starting handlers so they can tell a first start from a restart; cleared after
        /// the first Starting handler completes, whatever its outcome.
        /// </summary>
        private bool _isFirstStarting = true;
        private Exception _lastException;
        private TaskStatus _status;

        /// <summary>
        /// Flags are computed for Created without raising PropertyChanged, so construction raises
        /// no events.
        /// </summary>
        public TaskBase() {
            RefreshCanWithoutNotify(TaskStatus.Created);
        }

        public TaskBase(bool canDispatch) : this() {
            CanDispatch = canDispatch;
        }

        /// <summary>
        /// Restores a task in any status with no transition check and no events; canChange is true
        /// so it cannot throw, and any status other than Created marks the next start as a restart.
        /// </summary>
        public TaskBase(TaskStatus status, bool canDispatch = true, Exception ex = null) : this(canDispatch) {
            InnerSetStatusWithoutNotify(true, status, ex);
            if (status != TaskStatus.Created) _isFirstStarting = false;
        }

        /// <summary>
        /// When false, the dispatcher starts this task whenever it is PrepareToStarted without
        /// counting it against its limit, and the public Async wrappers assert in debug builds that
        /// it is true.
        /// </summary>
        public bool CanDispatch { get; } = true;

        /// <summary>
        /// True only in PrepareToStarted, Started and Paused; recomputed by RefreshCan whenever
        /// InnerSetStatus changes the status.
        /// </summary>
        public bool CanCanceling {
            get => _canCanceling;
            private set {
                if (_canCanceling == value) return;
                _canCanceling = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True only in PrepareToStarted and Started.
        /// </summary>
        public bool CanPausing {
            get => _canPausing;
            private set {
                if (_canPausing == value) return;
                _canPausing = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True in Created, Paused, Canceled, Faulted and Finished, so a finished or failed task
        /// can be prepared again.
        /// </summary>
        public bool CanPrepareToStarting {
            get => _canPrepareToStarting;
            private set {
                if (_canPrepareToStarting == value) return;
                _canPrepareToStarting = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True only in settled statuses (Created, PrepareToStarted, Paused, Canceled, Faulted,
        /// Finished), never while a transition is in progress.
        /// </summary>
        public bool CanRemove {
            get => _canRemove;
            private set {
                if (_canRemove == value) return;
                _canRemove = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rewritten on every status change: the exception for Faulted, or one passed with
        /// Canceled, Finished or a forced status, and null for every other transition. Compared by
        /// reference, so assigning the same instance does not notify again.
        /// </summary>
        [UsedImplicitly(ImplicitUseKindFlags.Access | ImplicitUseKindFlags.Assign)]
        public Exception LastException {
            get => _lastException;
            private set {
                if (ReferenceEquals(_lastException, value)) return;
                _lastException = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// StatusChanged is raised before PropertyChanged, and by then the Can flags and
        /// LastException already match the new status.
        /// </summary>
        [UsedImplicitly(ImplicitUseKindFlags.Access | ImplicitUseKindFlags.Assign)]
        public TaskStatus Status {
            get => _status;
            private set {
                if (_status == value) return;
                var old = _status;
                _status = value;
                OnStatusChanged(new StatusChangedEventArgs(old, value));
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The Try methods await the task these handlers return while holding the lock; a non-null
        /// Exception left in the args afterwards turns the transition into Faulted.
        /// </summary>
        public event Func<TaskBase, CmdEventArgs, Task> Canceling;
        public event Func<TaskBase, CmdEventArgs, Task> Pausing;
        public event Func<TaskBase, StaringEventArgs, Task> Starting;
        public event Func<TaskBase, CmdEventArgs, Task> PrepareToStarting;
        /// <summary>
        /// Completion events are raised after the final status is set, still inside the lock.
        /// </summary>
        public event EventHandler<StartedEventArgs> Started;
        public event EventHandler Paused;
        public event EventHandler PrepareToStarted;
        public event EventHandler<FaultedEventArgs> Faulted;
        public event EventHandler Canceled;
        public event EventHandler Finished;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Keeps retrying until TryStart accepts: a Created task, for example, retries every 100 ms
        /// until something moves it to PrepareToStarted.
        /// </summary>
        public async Task StartAsync() {
            Debug.Assert(CanDispatch);
            await SafeAction(TryStart);
        }

        /// <summary>
        /// Returns once preparation succeeds or the task is already PrepareToStarted; in Started or
        /// any in-progress status it keeps waiting.
        /// </summary>
        public async Task PrepareToStartAsync(object state = null
            , Delegate.ProgressCallback progressCallback = null) {
            Debug.Assert(CanDispatch);
            await SafeAction(() => TryPrepareToStartAsync(state, progressCallback));
        }

        /// <summary>
        /// Keeps retrying while the task cannot be canceled and has not already ended, for example
        /// while it is still Created.
        /// </summary>
        public async Task CancelAsync(object state = null
            , Delegate.ProgressCallback progressCallback = null) {
            Debug.Assert(CanDispatch);
            await SafeAction(() => TryCancelAsync(state, progressCallback));
        }

        public async Task PauseAsync(object state = null
            , Delegate.ProgressCallback progressCallback = null) {
            Debug.Assert(CanDispatch);
            await SafeAction(() => TryPauseAsync(state, progressCallback));
        }

        /// <summary>
        /// Finish and fault are accepted from every status except their own, which returns true at
        /// once, so these wrappers complete on the first try.
        /// </summary>
        public async Task FinishAsync() {
            Debug.Assert(CanDispatch);
            await SafeAction(TryFinish);
        }

        public async Task FaultAsync([CanBeNull] Exception ex = null) {
            Debug.Assert(CanDispatch);
            await SafeAction(() => TryFault(ex));
        }

        /// <summary>
        /// Returns true with no change when the task already ended (Canceled, Faulted, Finished),
        /// false when cancel is not allowed now so SafeAction retries, otherwise runs Canceling and
        /// ends in Canceled or Faulted.
        /// </summary>
        public async Task<bool> TryCancelAsync(object state = null
            , Delegate.ProgressCallback progressCallback = null) {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.Canceled
                    || Status == TaskStatus.Faulted
                    || Status == TaskStatus.Finished) return true;
                if (!CanCanceling) return false;

                SetStatus(TaskStatus.Canceling);

                var args = new CmdEventArgs(state, progressCallback);
                await OnCanceling(args);
                // A handler-reported exception ends the task as Faulted instead of Canceled; true
                // is still returned so callers stop retrying.
                if (args.Exception != null) {
                    SetStatus(TaskStatus.Faulted, args.Exception);
                    OnFaulted(new FaultedEventArgs(args.Exception));
                    return true;
                }

                SetStatus(TaskStatus.Canceled);
                OnCanceled();
                return true;
            }
        }

        /// <summary>
        /// Pause is accepted from PrepareToStarted or Started; an already Paused task returns true
        /// at once.
        /// </summary>
        public async Task<bool> TryPauseAsync(object state = null
            , Delegate.ProgressCallback progressCallback = null) {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.Paused) return true;
                if (!CanPausing) return false;

                SetStatus(TaskStatus.Pausing);

                var args = new CmdEventArgs(state, progressCallback);
                await OnPausing(args);
                if (args.Exception != null) {
                    SetStatus(TaskStatus.Faulted, args.Exception);
                    OnFaulted(new FaultedEventArgs(args.Exception));
                    return true;
                }

                SetStatus(TaskStatus.Paused);
                OnPaused();
                return true;
            }
        }

        /// <summary>
        /// Accepted from Created, Paused, Canceled, Faulted and Finished; any other status returns
        /// false.
        /// </summary>
        public async Task<bool> TryPrepareToStartAsync(object state = null
            , Delegate.ProgressCallback progressCallback = null) {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.PrepareToStarted) return true;
                if (!CanPrepareToStarting) return false;

                SetStatus(TaskStatus.PrepareToStarting);

                var args = new CmdEventArgs(state, progressCallback);
                await OnPrepareToStarting(args);
                if (args.Exception != null) {
                    SetStatus(TaskStatus.Faulted, args.Exception);
                    OnFaulted(new FaultedEventArgs(args.Exception));
                    return true;
                }

                LastException = null;
                SetStatus(TaskStatus.PrepareToStarted);
                OnPrepareToStarted();
                return true;
            }
        }

        /// <summary>
        /// Only a PrepareToStarted task can start; any other status except Started returns false,
        /// which makes StartAsync retry.
        /// </summary>
        public async Task<bool> TryStart() {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.Started) return true;
                if (!CanChangeToStarting(Status)) return false;

                SetStatus(TaskStatus.Starting);

                // The first-start flag is captured before the handler runs and cleared even when
                // the handler reports an exception.
                var args = new StaringEventArgs(_isFirstStarting);
                await OnStarting(args);
                _isFirstStarting = false;
                if (args.Exception != null) {
                    SetStatus(TaskStatus.Faulted, args.Exception);
                    OnFaulted(new FaultedEventArgs(args.Exception));
                    return true;
                }

                SetStatus(TaskStatus.Started);
                // Started carries the same first-start value the Starting handler saw.
                OnStarted(new StartedEventArgs(args.IsFirstStaring));
                return true;
            }
        }

        /// <summary>
        /// Like TryPrepareToStartAsync but skips the PrepareToStarting handler; it still passes
        /// through PrepareToStarting, so StatusChanged fires twice, e.g. Created to
        /// PrepareToStarting, then PrepareToStarting to PrepareToStarted.
        /// </summary>
        public async Task<bool> TryFastPrepareToStartAsync() {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.PrepareToStarted) return true;
                if (!CanPrepareToStarting) return false;

                SetStatus(TaskStatus.PrepareToStarting);
                SetStatus(TaskStatus.PrepareToStarted);
                OnPrepareToStarted();
                return true;
            }
        }

        /// <summary>
        /// Reached through FinishAsync; no async pre-event runs, only Finished after the status is
        /// set.
        /// </summary>
        private async Task<bool> TryFinish() {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.Finished) return true;
                if (!CanChangeToFinished(Status)) return false;

                SetStatus(TaskStatus.Finished);
                OnFinished();
                return true;
            }
        }

        /// <summary>
        /// Stores ex, possibly null, as LastException and raises Faulted with the same value.
        /// </summary>
        private async Task<bool> TryFault(Exception ex) {
            using (await _actionlock.LockAsync()) {
                // 状态判断.
                if (Status == TaskStatus.Faulted) return true;
                if (!CanChangeToFaulted(Status)) return false;

                SetStatus(TaskStatus.Faulted, ex);
                OnFaulted(new FaultedEventArgs(ex));
                return true;
            }
        }

        /// <summary>
        /// Sets any status, including Created, with no transition check and no lifecycle events,
        /// but still raises StatusChanged and PropertyChanged and first waits for any running
        /// transition to release the lock.
        /// </summary>
        public async Task ForceSetTaskStatusAsync(TaskStatus status, Exception ex = null) {
            using (await _actionlock.LockAsync()) {
                InnerSetStatus(true, status, ex);
            }
        }

        /// <summary>
        /// Calls are dropped from builds without the DEBUG symbol, so overrides only run in debug
        /// builds.
        /// </summary>
        [Conditional("DEBUG")]
        protected virtual void Log(string msg, Exception ex = null) {
        }

        protected virtual void OnCanceled() {
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnFinished() {
            Finished?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnStatusChanged(StatusChangedEventArgs e) {
            StatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A null event yields a completed task so the caller can always await the result.
        /// </summary>
        private Task OnCanceling(CmdEventArgs e) {
            return Canceling?.Invoke(this, e) ?? Task.CompletedTask;
        }

        private Task OnPausing(CmdEventArgs e) {
            return Pausing?.Invoke(this, e) ?? Task.CompletedTask;
        }

        private Task OnStarting(StaringEventArgs e) {
            return Starting?.Invoke(this, e) ?? Task.CompletedTask;
        }

        protected virtual void OnPaused() {
            Paused?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnStarted(StartedEventArgs e) {
            Started?.Invoke(this, e);
        }

        protected virtual void OnPrepareToStarted() {
            PrepareToStarted?.Invoke(this, EventArgs.Empty);
        }

        protected virtual Task OnPrepareToStarting(CmdEventArgs e) {
            return PrepareToStarting?.Invoke(this, e) ?? Task.CompletedTask;
        }

        protected virtual void OnFaulted(FaultedEventArgs e) {
            Faulted?.Invoke(this, e);
        }

        /// <summary>
        /// Repeats func until it returns true, waiting 100 ms between tries; false means the
        /// current status does not yet permit the transition. There is no retry limit.
        /// </summary>
        private static async Task SafeAction(Func<Task<bool>> func) {
            while (true) {
                if (await func()) return;
                await Task.Delay(_retryIntervalMs);
            }
        }

        /// <summary>
        /// Transition table: each predicate lists the statuses a target may be entered from;
        /// SetStatus checks them and RefreshCan derives the Can flags from them.
        /// </summary>
        private static bool CanChangeToPrepareToStarting(TaskStatus status) {
            switch (status) {
                case TaskStatus.Created:
                case TaskStatus.Paused:
                case TaskStatus.Canceled:
                case TaskStatus.Faulted:
                case TaskStatus.Finished:
                    return true;
                default:
                    return false;
            }
        }

        private static bool CanChangeToPrepareToStarted(TaskStatus status) {
            return status == TaskStatus.PrepareToStarting;
        }

        private static bool CanChangeToStarting(TaskStatus status) {
            return status == TaskStatus.PrepareToStarted;
        }

        private static bool CanChangeToStarted(TaskStatus status) {
            return status == TaskStatus.Starting;
        }

        /// <summary>
        /// Pausing is allowed from PrepareToStarted as well as from Started.
        /// </summary>
        private static bool CanChangeToPausing(TaskStatus status) {
            return status == TaskStatus.PrepareToStarted
                   || status == TaskStatus.Started;
        }

        private static bool CanChangeToPaused(TaskStatus status) {
            return status == TaskStatus.Pausing;
        }

        private static bool CanChangeToCanceling(TaskStatus status) {
            switch (status) {
                case TaskStatus.PrepareToStarted:
                case TaskStatus.Started:
                case TaskStatus.Paused:
                    return true;
                default:
                    return false;
            }
        }

        private static bool CanChangeToCanceled(TaskStatus status) {
            return status == TaskStatus.Canceling;
        }

        /// <summary>
        /// Every status except Faulted itself, so a task can fault from any point, including
        /// Created and Finished.
        /// </summary>
        private static bool CanChangeToFaulted(TaskStatus status) {
            return status == TaskStatus.Created
                   || status == TaskStatus.PrepareToStarting
                   || status == TaskStatus.PrepareToStarted
                   || status == TaskStatus.Starting
                   || status == TaskStatus.Started
                   || status == TaskStatus.Pausing
                   || status == TaskStatus.Paused
                   || status == TaskStatus.Canceling
                   || status == TaskStatus.Canceled
                   || status == TaskStatus.Finished;
        }

        /// <summary>
        /// Every status except Finished itself, including Faulted and Canceled.
        /// </summary>
        private static bool CanChangeToFinished(TaskStatus status) {
            return status == TaskStatus.Created
                   || status == TaskStatus.PrepareToStarting
                   || status == TaskStatus.PrepareToStarted
                   || status == TaskStatus.Starting
                   || status == TaskStatus.Started
                   || status == TaskStatus.Pausing
                   || status == TaskStatus.Paused
                   || status == TaskStatus.Canceling
                   || status == TaskStatus.Canceled
                   || status == TaskStatus.Faulted;
        }

        private static bool CanDoRemove(TaskStatus status) {
            switch (status) {
                case TaskStatus.Created:
                case TaskStatus.PrepareToStarted:
                case TaskStatus.Paused:
                case TaskStatus.Canceled:
                case TaskStatus.Faulted:
                case TaskStatus.Finished:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Flags and LastException are updated before Status, so StatusChanged handlers read values
        /// consistent with the new status; canChange false throws ArgumentException and changes
        /// nothing.
        /// </summary>
        private void InnerSetStatus(bool canChange, TaskStatus status, Exception ex = null) {
            if (canChange) {
                RefreshCan(status);
                LastException = ex;
                Status = status;
            } else {
                ThrowSetStateEx(Status, status);
            }
        }

        /// <summary>
        /// Used by the constructor; writes the backing fields directly, so neither PropertyChanged
        /// nor StatusChanged is raised.
        /// </summary>
        private void InnerSetStatusWithoutNotify(bool canChange, TaskStatus status, Exception ex = null) {
            if (canChange) {
                RefreshCanWithoutNotify(status);
                _lastException = ex;
                _status = status;
            }
            else {
                ThrowSetStateEx(Status, status);
            }
        }

        private void RefreshCan(TaskStatus status) {
            CanCanceling = CanChangeToCanceling(status);
            CanPausing = CanChangeToPausing(status);
            CanPrepareToStarting = CanChangeToPrepareToStarting(status);
            CanRemove = CanDoRemove(status);
        }

        private void RefreshCanWithoutNotify(TaskStatus status) {
            _canCanceling = CanChangeToCanceling(status);
            _canPausing = CanChangeToPausing(status);
            _canPrepareToStarting = CanChangeToPrepareToStarting(status);
            _canRemove = CanDoRemove(status);
        }

        /// <summary>
        /// A request for the current status is ignored; otherwise the move is checked against the
        /// current status and an illegal one throws ArgumentException. Only Faulted, Canceled and
        /// Finished pass ex on, the other targets reset LastException to null, and Created throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void SetStatus(TaskStatus newStatus, Exception ex = null) {
            if (Status == newStatus) return;
            switch (newStatus) {
                case TaskStatus.PrepareToStarting:
                    InnerSetStatus(CanChangeToPrepareToStarting(Status), TaskStatus.PrepareToStarting);
                    break;
                case TaskStatus.PrepareToStarted:
                    InnerSetStatus(CanChangeToPrepareToStarted(Status), TaskStatus.PrepareToStarted);
                    break;
                case TaskStatus.Starting:
                    InnerSetStatus(CanChangeToStarting(Status), TaskStatus.Starting);
                    break;
                case TaskStatus.Started:
                    InnerSetStatus(CanChangeToStarted(Status), TaskStatus.Started);
                    break;
                case TaskStatus.Canceling:
                    InnerSetStatus(CanChangeToCanceling(Status), TaskStatus.Canceling);
                    break;
                case TaskStatus.Pausing:
                    InnerSetStatus(CanChangeToPausing(Status), TaskStatus.Pausing);
                    break;
                case TaskStatus.Paused:
                    InnerSetStatus(CanChangeToPaused(Status), TaskStatus.Paused);
                    break;
                case TaskStatus.Faulted:
                    InnerSetStatus(CanChangeToFaulted(Status), TaskStatus.Faulted, ex);
                    break;
                case TaskStatus.Canceled:
                    InnerSetStatus(CanChangeToCanceled(Status), TaskStatus.Canceled, ex);
                    break;
                case TaskStatus.Finished:
                    InnerSetStatus(CanChangeToFinished(Status), TaskStatus.Finished, ex);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(newStatus));
            }
        }

        /// <summary>
        /// The message names both statuses of the rejected move.
        /// </summary>
        private static void ThrowSetStateEx(TaskStatus oldStatus, TaskStatus newStatus) {
            throw new ArgumentException($"Set state failed, old:{oldStatus}, new:{newStatus}");
        }
    }
}
