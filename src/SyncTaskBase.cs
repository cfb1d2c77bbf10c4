/*
 * Models a task's lifecycle as a synchronous state machine. Each public command takes one lock and
 * checks whether the current status allows it. It then moves to an intermediate status and raises
 * an event whose handlers may report failure by setting Exception on the args. Finally it settles
 * in the target status or in Faulted and raises the matching completion event. SetStatus checks
 * each move against static transition predicates, and InnerSetStatus recomputes the four Can flags
 * before LastException and Status, so listeners get PropertyChanged for every real change.
 * Constructors set the starting state without notifications, and ForceSetTaskStatus skips the
 * transition checks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Lib.Tasks
{
    public class SyncTaskBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Held by every public command for its whole run, event handlers included. The lock is
        /// reentrant, so a handler may call another command on the same thread while other threads
        /// wait.
        /// </summary>
        private readonly object _actionlock = new object();

        private bool _canCanceling;
        private bool _canPausing;
        private bool _canPrepareToStarting;
        private bool _canRemove;

        /// <summary>
        /// Tells the first Starting run apart from later ones. It is cleared after the first Start
        /// that reaches the Starting event, even if a handler reports failure.
        /// </summary>
        private bool _isFirstStarting;
        private Exception _lastException;

        private TaskStatus _status;

        public SyncTaskBase()
        {
            CanDispatch = true;
            _isFirstStarting = true;

            // Flags for Created are written straight into the fields, so no PropertyChanged fires
            // during construction.
            RefreshCanWithoutNotify(TaskStatus.Created);
        }

        public SyncTaskBase(bool canDispatch)
            : this()
        {
            // CanDispatch is get-only, so only constructors can set it. This overrides the true
            // set by the parameterless constructor.
            CanDispatch = canDispatch;
        }

        public SyncTaskBase(TaskStatus status, bool canDispatch = true, Exception ex = null)
            : this(canDispatch)
        {
            // canChange is passed as true, so any status, intermediate ones included, is accepted
            // here without a transition check.
            InnerSetStatusWithoutNotify(true, status, ex);
            // Only a task built in Created treats its next start as the first. One built in any
            // other status reports IsFirstStaring as false.
            _isFirstStarting = status == TaskStatus.Created;
        }

        public bool CanCanceling
        {
            get => _canCanceling;
            private set
            {
                // Each setter returns early on an equal value, so PropertyChanged fires only on a
                // real change.
                if (_canCanceling == value)
                    return;
                _canCanceling = value;
                OnPropertyChanged();
            }
        }

        public bool CanDispatch { get; }

        public bool CanPausing
        {
            get => _canPausing;
            private set
            {
                if (_canPausing == value)
                    return;
                _canPausing = value;
                OnPropertyChanged();
            }
        }

        public bool CanPrepareToStarting
        {
            get => _canPrepareToStarting;
            private set
            {
                if (_canPrepareToStarting == value)
                    return;
                _canPrepareToStarting = value;
                OnPropertyChanged();
            }
        }

        public bool CanRemove
        {
            get => _canRemove;
            private set
            {
                if (_canRemove == value)
                    return;
                _canRemove = value;
                OnPropertyChanged();
            }
        }

        public Exception LastException
        {
            get => _lastException;
            private set
            {
                // Exceptions compare by reference, so a new Exception object with the same message
                // still raises PropertyChanged.
                if (_lastException == value)
                    return;
                _lastException = value;
                OnPropertyChanged();
            }
        }

        public TaskStatus Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler<CmdEventArgs> Canceling;
        public event EventHandler<CmdEventArgs> Pausing;
        public event EventHandler<StaringEventArgs> Starting;
        public event EventHandler<CmdEventArgs> PrepareToStarting;

        public event EventHandler<StartedEventArgs> Started;
        public event EventHandler Paused;
        public event EventHandler PrepareToStarted;
        public event EventHandler<FaultedEventArgs> Faulted;

        public event EventHandler Canceled;

        public event EventHandler Finished;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Cancel(object state = null, Delegate.ProgressCallback progressCallback = null)
        {
            lock (_actionlock)
            {
                // Statuses that are already settled report success without raising any event.
                if (Status == TaskStatus.Canceled || Status == TaskStatus.Faulted || Status == TaskStatus.Finished)
                    return true;

                // CanCanceling is true only in PrepareToStarted, Started or Paused, so Created or
                // Pausing, for example, returns false.
                if (!CanCanceling)
                    return false;

                SetStatus(TaskStatus.Canceling);

                var e = new CmdEventArgs(state, progressCallback);

                // An exception thrown by a handler, rather than stored in e.Exception, propagates
                // out of Cancel with Status left at Canceling.
                OnCanceling(e);
                // A handler that sets e.Exception moves the task to Faulted instead of Canceled.
                // The method still returns true, so callers must read Status to tell the two
                // outcomes apart.
                if (e.Exception != null)
                {
                    SetStatus(TaskStatus.Faulted, e.Exception);
                    OnFaulted(new FaultedEventArgs(e.Exception));

                    return true;
                }

                SetStatus(TaskStatus.Canceled);
                OnCanceled();

                return true;
            }
        }

        public bool Pause(object state = null, Delegate.ProgressCallback progressCallback = null)
        {
            lock (_actionlock)
            {
                if (Status == TaskStatus.Paused)
                    return true;

                // Only Started allows pausing. A Paused task is caught above and returns true, and
                // any other status returns false.
                if (!CanPausing)
                    return false;

                SetStatus(TaskStatus.Pausing);

                var e = new CmdEventArgs(state, progressCallback);
                OnPausing(e);
                if (e.Exception != null)
                {
                    SetStatus(TaskStatus.Faulted, e.Exception);
                    OnFaulted(new FaultedEventArgs(e.Exception));

                    return true;
                }

                SetStatus(TaskStatus.Paused);
                OnPaused();

                return true;
            }
        }

        public bool PrepareToStart(object state = null, Delegate.ProgressCallback progressCallback = null)
        {
            lock (_actionlock)
            {
                if (Status == TaskStatus.PrepareToStarted)
                    return true;

                // Allowed from Created, Paused, Canceled, Faulted and Finished. This is the only
                // command that leads to PrepareToStarted, which Start requires.
                if (!CanPrepareToStarting)
                    return false;

                SetStatus(TaskStatus.PrepareToStarting);

                var e = new CmdEventArgs(state, progressCallback);
                OnPrepareToStarting(e);
                if (e.Exception != null)
                {
                    SetStatus(TaskStatus.Faulted, e.Exception);
                    OnFaulted(new FaultedEventArgs(e.Exception));

                    return true;
                }

                LastException = null; //清除之前启动时出错的错误记录
                SetStatus(TaskStatus.PrepareToStarted); //将状态变为可以启动

                OnPrepareToStarted(); //触发事件，主程序可能会调用start,也可能会cancel

                return true;
            }
        }

        public bool Start()
        {
            lock (_actionlock)
            {
                if (Status == TaskStatus.Started)
                    return true;

                // CanChangeToStarting accepts only PrepareToStarted, so a Paused or Canceled task
                // must pass through PrepareToStart before it can start again.
                if (!CanChangeToStarting(Status))
                    return false;

                SetStatus(TaskStatus.Starting);

                // The args capture the first-start flag before the field is cleared. The same
                // value is handed on to Started, so both events agree.
                var e = new StaringEventArgs(_isFirstStarting);
                OnStarting(e);
                _isFirstStarting = false;

                if (e.Exception != null)
                {
                    SetStatus(TaskStatus.Faulted, e.Exception);
                    OnFaulted(new FaultedEventArgs(e.Exception));

                    return true;
                }

                SetStatus(TaskStatus.Started);
                OnStarted(new StartedEventArgs(e.IsFirstStaring));

                return true;
            }
        }

        public void ForceSetTaskStatus(TaskStatus status, Exception ex = null)
        {
            lock (_actionlock)
            {
                // Skips the transition predicates, so it can set Created or any other status. It
                // still recomputes the Can flags and raises PropertyChanged, but raises no
                // lifecycle event.
                InnerSetStatus(true, status, ex);
            }
        }

        public bool Finish()
        {
            lock (_actionlock)
            {
                if (Status == TaskStatus.Finished)
                    return true;

                // CanChangeToFinished accepts every other status this class names.
                if (!CanChangeToFinished(Status))
                    return false;

                // SetStatus passes no exception here, so finishing a faulted task clears
                // LastException.
                SetStatus(TaskStatus.Finished);
                OnFinished();

                return true;
            }
        }

        public bool Fault(Exception ex)
        {
            lock (_actionlock)
            {
                // A second Fault call returns true without storing the new exception or raising
                // Faulted again.
                if (Status == TaskStatus.Faulted)
                    return true;

                if (!CanChangeToFaulted(Status))
                    return false;

                // The given exception becomes LastException and is also carried by the Faulted
                // event. A null ex is stored as it is.
                SetStatus(TaskStatus.Faulted, ex);

                OnFaulted(new FaultedEventArgs(ex));

                return true;
            }
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless DEBUG is defined where they are
        /// made. The base body is empty, so any output depends on an override.
        /// </summary>
        [Conditional("DEBUG")]
        protected virtual void Log(string msg, Exception ex = null)
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The raisers for the -ing events are protected virtual, so subclasses can act on or
        /// replace them. The completion raisers below are private.
        /// </summary>
        protected virtual void OnCanceling(CmdEventArgs e)
        {
            Canceling?.Invoke(this, e);
        }

        protected virtual void OnPausing(CmdEventArgs e)
        {
            Pausing?.Invoke(this, e);
        }

        protected virtual void OnStarting(StaringEventArgs e)
        {
            Starting?.Invoke(this, e);
        }

        protected virtual void OnPrepareToStarting(CmdEventArgs e)
        {
            PrepareToStarting?.Invoke(this, e);
        }

        private static bool CanChangeToPrepareToStarting(TaskStatus status)
        {
            // Statuses from which PrepareToStart may begin. Starting, Started, Pausing, Canceling
            // and both prepare states are excluded.
            if (status == TaskStatus.Created || status == TaskStatus.Paused || status == TaskStatus.Canceled ||
                status == TaskStatus.Faulted || status == TaskStatus.Finished)
                return true;

            return false;
        }

        private static bool CanChangeToPrepareToStarted(TaskStatus status)
        {
            return status == TaskStatus.PrepareToStarting;
        }

        private static bool CanChangeToStarting(TaskStatus status)
        {
            return status == TaskStatus.PrepareToStarted;
        }

        private static bool CanChangeToStarted(TaskStatus status)
        {
            return status == TaskStatus.Starting;
        }

        private static bool CanChangeToPausing(TaskStatus status)
        {
            return status == TaskStatus.Started;
        }

        private static bool CanChangeToPaused(TaskStatus status)
        {
            return status == TaskStatus.Pausing;
        }

        private static bool CanChangeToCanceling(TaskStatus status)
        {
            if (status == TaskStatus.PrepareToStarted || status == TaskStatus.Started || status == TaskStatus.Paused)
                return true;

            return false;
        }

        private static bool CanChangeToCanceled(TaskStatus status)
        {
            return status == TaskStatus.Canceling;
        }

        /// <summary>
        /// Lists every status but Faulted, so a failure can be recorded at any point, including
        /// after Finished or Canceled.
        /// </summary>
        private static bool CanChangeToFaulted(TaskStatus status)
        {
            if (status == TaskStatus.Created ||
                status == TaskStatus.PrepareToStarting ||
                status == TaskStatus.PrepareToStarted ||
                status == TaskStatus.Starting ||
                status == TaskStatus.Started ||
                status == TaskStatus.Pausing ||
                status == TaskStatus.Paused ||
                status == TaskStatus.Canceling ||
                status == TaskStatus.Canceled ||
                status == TaskStatus.Finished)
                return true;

            return false;
        }

        private static bool CanChangeToFinished(TaskStatus status)
        {
            if (status == TaskStatus.Created ||
                status == TaskStatus.PrepareToStarting ||
                status == TaskStatus.PrepareToStarted ||
                status == TaskStatus.Starting ||
                status == TaskStatus.Started ||
                status == TaskStatus.Pausing ||
                status == TaskStatus.Paused ||
                status == TaskStatus.Canceling ||
                status == TaskStatus.Canceled ||
                status == TaskStatus.Faulted)
                return true;

            return false;
        }

        /// <summary>
        /// Removal is allowed in Created, PrepareToStarted, Paused, Canceled, Faulted and Finished.
        /// Started and the in-progress statuses report false.
        /// </summary>
        private static bool CanDoRemove(TaskStatus status)
        {
            if (status == TaskStatus.Created || status == TaskStatus.PrepareToStarted || status == TaskStatus.Paused ||
                status == TaskStatus.Canceled ||
                status == TaskStatus.Faulted || status == TaskStatus.Finished)
                return true;

            return false;
        }

        private void InnerSetStatus(bool canChange, TaskStatus status, Exception ex = null)
        {
            // canChange false means a transition predicate rejected the move. Nothing is changed,
            // and ThrowSetStateEx raises an ArgumentException naming the old and new status.
            if (canChange)
            {
                // Flags are refreshed before LastException and Status, so PropertyChanged for the
                // Can properties fires first, and a listener that reads Status at that moment
                // still sees the old value.
                RefreshCan(status);

                LastException = ex;
                Status = status;
            }
            else
                ThrowSetStateEx(Status, status);
        }

        /// <summary>
        /// Writes the fields directly, so no PropertyChanged is raised.
        /// </summary>
        private void InnerSetStatusWithoutNotify(bool canChange, TaskStatus status, Exception ex = null)
        {
            if (canChange)
            {
                RefreshCanWithoutNotify(status);

                _lastException = ex;
                _status = status;
            }
            else
                ThrowSetStateEx(Status, status);
        }

        private void RefreshCan(TaskStatus status)
        {
            CanCanceling = CanChangeToCanceling(status);
            CanPausing = CanChangeToPausing(status);
            CanPrepareToStarting = CanChangeToPrepareToStarting(status);
            CanRemove = CanDoRemove(status);
        }

        private void RefreshCanWithoutNotify(TaskStatus status)
        {
            _canCanceling = CanChangeToCanceling(status);
            _canPausing = CanChangeToPausing(status);
            _canPrepareToStarting = CanChangeToPrepareToStarting(status);
            _canRemove = CanDoRemove(status);
        }

        private void SetStatus(TaskStatus newStatus, Exception ex = null)
        {
            // Setting the current status again does nothing: there is no check, no exception and
            // no notification.
            if (Status == newStatus)
                return;

            // Each case checks the move against the current Status. For example, Paused is
            // accepted only from Pausing, and Canceled only from Canceling.
            switch (newStatus)
            {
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
                // Created has no case, so SetStatus cannot return a task to Created, while
                // ForceSetTaskStatus can.
                default:
                    throw new ArgumentOutOfRangeException("newStatus");
            }
        }

        private static void ThrowSetStateEx(TaskStatus oldStatus, TaskStatus newStatus)
        {
            throw new ArgumentException(string.Format("Set state failed, old:{0}, new:{1}", oldStatus, newStatus));
        }

        private void OnPaused()
        {
            Paused?.Invoke(this, EventArgs.Empty);
        }

        private void OnStarted(StartedEventArgs e)
        {
            Started?.Invoke(this, e);
        }

        private void OnPrepareToStarted()
        {
            PrepareToStarted?.Invoke(this, EventArgs.Empty);
        }

        private void OnFaulted(FaultedEventArgs e)
        {
            Faulted?.Invoke(this, e);
        }

        private void OnCanceled()
        {
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        private void OnFinished()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }

    public class BoolEventArgs : EventArgs
    {
        public BoolEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; private set; }
    }

    /// <summary>
    /// Passed to Canceling, Pausing and PrepareToStarting handlers. Exception is the only settable
    /// member, and a non-null value after the handlers run sends the command to Faulted.
    /// </summary>
    public class CmdEventArgs : EventArgs
    {
        public CmdEventArgs(object state, Delegate.ProgressCallback progressCallback)
        {
            State = state;
            ProgressCallback = progressCallback;
        }

        public Exception Exception { get; set; }
        public Delegate.ProgressCallback ProgressCallback { get; private set; }
        public object State { get; private set; }
    }

    public class FaultedEventArgs : EventArgs
    {
        public FaultedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// Args for Starting. IsFirstStaring is true only on the first Start that reaches this event
    /// for a task built in Created, and Exception works as in CmdEventArgs.
    /// </summary>
    public class StaringEventArgs : EventArgs
    {
        public StaringEventArgs(bool isFirstStaring)
        {
            IsFirstStaring = isFirstStaring;
        }

        public bool IsFirstStaring { get; private set; }
        public Exception Exception { get; set; }
    }

    
    /// <summary>
    /// Args for Started, repeating the first-start flag taken from the matching Starting args.
    /// </summary>
    public class StartedEventArgs : EventArgs
    {
        public StartedEventArgs(bool isFirstStaring)
        {
            IsFirstStaring = isFirstStaring;
        }

        public bool IsFirstStaring { get; private set; }
    }

    /// <summary>
    /// Pairs the status before a change with the status after it.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(TaskStatus oldStatus, TaskStatus newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public TaskStatus OldStatus { get; }
        public TaskStatus NewStatus { get; }
    }

    public class TaskStateEventArgs : EventArgs
    {
        public TaskStateEventArgs(TaskStatus status, Exception ex = null)
        {
            Status = status;
            Ex = ex;
        }

        public TaskStatus Status { get; private set; }
        public Exception Ex { get; private set; }
    }
}
