/*
 * Starts PrepareToStarted tasks from a shared list in list order, keeping at most a set number of
 * dispatchable tasks running. A one-second timer drives ticks; each tick stops the timer, selects
 * candidates on the thread pool, starts them inside Dispatcher.InvokeAsync, then restarts the
 * timer. MoveToTop and MoveToBottom change which waiting tasks start first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lib.Base;
using JetBrains.Annotations;

namespace Lib.Tasks {
    public class TasksDispatcher<T> where T : TaskBase {
        private readonly BusyTimer _t;
        /// <summary>
        /// Every Starting or Started task in the list counts toward this limit.
        /// </summary>
        private readonly int _maxRunCount;
        private readonly SyncList<T> _tasks = new SyncList<T>();
        private readonly BusyLock _bLock = new BusyLock();

        public TasksDispatcher(Dispatcher dispatcher, int maxRunCount = 1) {
            Dispatcher = dispatcher;
            _maxRunCount = maxRunCount;

            // 启动定时器.
            _t = new BusyTimer(1000);
            _t.Elapsed += _t_Tick;
            _t.Start(false);
        }

        public Dispatcher Dispatcher { get; }

        public void AddTask(T task) {
            _tasks.Add(task);
        }

        public void RemoveTask(T task) {
            _tasks.Remove(task);
        }

        public void MoveToTop(T task) {
            lock (_tasks.SyncRoot) {
                _tasks.Remove(task);
                _tasks.Insert(0, task);
            }
        }

        public void MoveToBottom(T task) {
            lock (_tasks.SyncRoot) {
                _tasks.Remove(task);
                _tasks.Add(task);
            }
        }

        [PublicAPI]
        public List<T> ItemToList() {
            lock (_tasks.SyncRoot) {
                return _tasks.ToList();
            }
        }

        [UsedImplicitly]
        public static async Task CancelTasks(List<T> tasks, Delegate.ProgressCallback callback = null) {
            for (var i = tasks.Count - 1; i >= 0; i--) {
                await tasks[i].CancelAsync();
                callback?.Invoke(tasks.Count, tasks.Count - i);
            }
        }

        /// <summary>
        /// Example: limit 1, none running, waiting [A, B with CanDispatch false, C] gives [A, B]; C
        /// raises the count to 2 and ends the loop.
        /// </summary>
        private Task<List<TaskBase>> SelectTasksToStart() => Task.Run(() => {
            // 选出当前正在跑的任务数, 给正在跑的任务计数.
            int curRunningCount;
            lock (_tasks.SyncRoot) {
                curRunningCount = _tasks.Count(i =>
                    i.Status == TaskStatus.Started || i.Status == TaskStatus.Starting);
            }

            // 无余量接入新的任务.
            var willRunCount = _maxRunCount - curRunningCount;
            // At the limit nothing is returned, not even non-dispatchable tasks.
            if (willRunCount <= 0) return new List<TaskBase>();

            var ret = new List<TaskBase>();

            // 给将要跑的任务计数.
            List<T> allWaitingTasks;
            lock (_tasks.SyncRoot) {
                allWaitingTasks = _tasks.FindAll(i => i.Status == TaskStatus.PrepareToStarted);
            }

            var waitingTasks = 0;
            foreach (var item in allWaitingTasks) {
                if (!item.CanDispatch) {
                    ret.Add(item);
                    continue;
                }

                waitingTasks++;
                if (waitingTasks > willRunCount) break;
                ret.Add(item);
            }

            return ret;
        });

        /// <summary>
        /// A tick finding the busy lock taken returns at once; stopping the timer keeps ticks from
        /// overlapping.
        /// </summary>
        private async void _t_Tick(object sender, EventArgs e) {
            using (var bToken = _bLock.Lock()) {
                if (!bToken.LockGot) return;

                _t.Stop();
                await StartTasks();
                _t.Start(false);
            }
        }

        private async Task StartTasks() {
            await Dispatcher.InvokeAsync(async () => {
                var willStartingTasks = await SelectTasksToStart();
                foreach (var i in willStartingTasks) {
                    // Rechecked because status may change after selection; a refused TryStart
                    // waits for a later tick.
                    if (i.Status == TaskStatus.PrepareToStarted) {
                        await i.TryStart();
                    }
                }
            });
        }
    }
}
