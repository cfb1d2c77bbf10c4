using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Base {
    /// <summary>
    /// Runs work on the SynchronizationContext of the thread that created it, or on the thread pool
    /// where that thread had none.
    /// </summary>
    public class Dispatcher {
        private readonly TaskScheduler _scheduler = SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext()
            : TaskScheduler.Default;

        /// <summary>
        /// Completes when the task that work returns completes.
        /// </summary>
        public Task InvokeAsync(Func<Task> work) {
            return Task.Factory.StartNew(work, CancellationToken.None
                , TaskCreationOptions.DenyChildAttach, _scheduler).Unwrap();
        }
    }
}
