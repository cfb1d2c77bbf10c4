/*
 * Tests TasksDispatcher<TaskBase> with a run limit of 1. Prepared tasks start only while a slot is
 * free, and the next one starts after a running one finishes. List order after removals and moves
 * decides which task starts, and a task built with false starts without taking the slot. The
 * static CancelTasks is also tested: it cancels a list from last to first and reports progress.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lib.Base;
using Lib.Tasks;
using Xunit;

namespace Lib.Tasks.Tests {
    public class TasksDispatcherTests {
        /// <summary>
        /// The dispatcher ticks once a second, so this waits with a generous deadline.
        /// </summary>
        private static async Task WaitForStatus(TaskBase task, TaskStatus status) {
            // 200 polls of 50 ms give up to ten seconds; the assert then shows the actual status
            // if it never arrived.
            for (var i = 0; i < 200 && task.Status != status; i++) await Task.Delay(50);
            Assert.Equal(status, task.Status);
        }

        [Fact]
        public async Task StartsPreparedTasksUnderTheRunLimit() {
            var dispatcher = new TasksDispatcher<TaskBase>(new Dispatcher(), 1);
            var first = new TaskBase();
            var second = new TaskBase();
            dispatcher.AddTask(first);
            dispatcher.AddTask(second);
            await first.PrepareToStartAsync();
            await second.PrepareToStartAsync();

            await WaitForStatus(first, TaskStatus.Started);
            // The first task holds the only slot, so the second stays prepared.
            Assert.Equal(TaskStatus.PrepareToStarted, second.Status);

            // Finishing the first task frees the slot for the second.
            await first.FinishAsync();
            await WaitForStatus(second, TaskStatus.Started);
        }

        [Fact]
        public async Task ListOrderDecides_AndUndispatchableTaskTakesNoSlot() {
            var a = new TaskBase();
            var removed = new TaskBase();
            var b = new TaskBase();
            var free = new TaskBase(false);
            foreach (var task in new[] { a, removed, b }) await task.PrepareToStartAsync();
            await free.TryFastPrepareToStartAsync();

            var dispatcher = new TasksDispatcher<TaskBase>(new Dispatcher(), 1);
            foreach (var task in new[] { a, removed, free, b }) dispatcher.AddTask(task);
            dispatcher.RemoveTask(removed);
            dispatcher.MoveToBottom(a);
            dispatcher.MoveToTop(b);
            // After the removal and both moves, the expected order is b, free, a.
            Assert.Equal(new[] { b, free, a }, dispatcher.ItemToList());

            await WaitForStatus(b, TaskStatus.Started);
            // free reaches Started while b holds the single slot, so it is not counted against the
            // limit.
            await WaitForStatus(free, TaskStatus.Started);
            // a is last in the list and b holds the slot, so a stays prepared; removed left the
            // list and never starts.
            Assert.Equal(TaskStatus.PrepareToStarted, a.Status);
            Assert.Equal(TaskStatus.PrepareToStarted, removed.Status);
        }

        [Fact]
        public async Task CancelTasks_CancelsFromLastToFirstWithProgress() {
            var tasks = new List<TaskBase> { new TaskBase(), new TaskBase(), new TaskBase() };
            var canceled = new List<int>();
            var progress = new List<(int, int)>();
            for (var i = 0; i < tasks.Count; i++) {
                var index = i;
                tasks[i].Canceled += (s, e) => canceled.Add(index);
                await tasks[i].PrepareToStartAsync();
            }

            // The callback receives the total count and how many tasks are done so far.
            await TasksDispatcher<TaskBase>.CancelTasks(tasks, (max, value) => progress.Add((max, value)));

            // Cancellation runs from the last entry of the list back to the first.
            Assert.Equal(new[] { 2, 1, 0 }, canceled);
            Assert.Equal(new[] { (3, 1), (3, 2), (3, 3) }, progress);
        }
    }
}
