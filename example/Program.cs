/*
 * Builds a tasks dispatcher with a run limit of 1 over a Dispatcher bound to the current context
 * or the thread pool, adds two TaskBase tasks and prepares both. The first task finishes itself
 * from its Started handler, and Main returns only once the second task's Started handler has
 * fired. Every status change of both tasks is printed.
 */
using System;
using System.Threading.Tasks;
using Lib.Base;
using Lib.Tasks;

namespace Example {
    /// <summary>
    /// Two tasks under a run limit of 1: the second starts only once the first has finished.
    /// </summary>
    public static class Program {
        public static async Task Main() {
            var tasksDispatcher = new TasksDispatcher<TaskBase>(new Dispatcher(), 1);
            var first = new TaskBase();
            var second = new TaskBase();
            // RunContinuationsAsynchronously keeps the await in Main from resuming inline inside
            // the SetResult call made by the Started handler.
            var secondStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            first.StatusChanged += (s, e) => Console.WriteLine($"first: {e.OldStatus} -> {e.NewStatus}");
            second.StatusChanged += (s, e) => Console.WriteLine($"second: {e.OldStatus} -> {e.NewStatus}");
            first.Started += (s, e) => _ = first.FinishAsync();
            second.Started += (s, e) => secondStarted.SetResult(true);

            tasksDispatcher.AddTask(first);
            tasksDispatcher.AddTask(second);
            await first.PrepareToStartAsync();
            await second.PrepareToStartAsync();
            await secondStarted.Task;
        }
    }
}
