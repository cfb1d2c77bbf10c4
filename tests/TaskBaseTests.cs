/*
 * Tests the asynchronous TaskBase. Its awaited handlers take the task and event arguments and
 * return a Task, and the status only moves on once that Task completes. StatusChanged,
 * PropertyChanged and the plain lifecycle events come in a set order. A fault set by a handler is
 * cleared by preparing again, IsFirstStaring is true only on the first start, and forbidden moves
 * return false. Fast preparation skips the PrepareToStarting handler, and forced statuses raise
 * only StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lib.Tasks;
using Xunit;

namespace Lib.Tasks.Tests {
    public class TaskBaseTests {
        [Fact]
        public async Task Lifecycle_AwaitsHandlersAndRaisesEventsInOrder() {
            var task = new TaskBase();
            var seen = new List<string>();
            var changed = new List<string>();
            task.StatusChanged += (s, e) => seen.Add($"{e.OldStatus}>{e.NewStatus}");
            task.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Both handlers yield before recording, so their entries landing between the two
            // status changes show that each move waits for the handler's Task.
            task.PrepareToStarting += async (t, e) => { await Task.Yield(); seen.Add("handler " + e.State); };
            task.Pausing += async (t, e) => { await Task.Yield(); seen.Add("pausing in " + t.Status); };
            task.PrepareToStarted += (s, e) => seen.Add("PrepareToStarted event");
            task.Started += (s, e) => seen.Add("Started event");
            task.Paused += (s, e) => seen.Add("Paused event");
            task.Canceled += (s, e) => seen.Add("Canceled event");
            task.Finished += (s, e) => seen.Add("Finished event");

            Assert.True(task.CanPrepareToStarting);
            Assert.False(task.CanCanceling);
            await task.PrepareToStartAsync("x");
            // Unlike SyncTaskBase, a prepared TaskBase already reports CanPausing.
            Assert.True(task.CanCanceling && task.CanPausing && task.CanRemove);
            Assert.False(task.CanPrepareToStarting);
            await task.StartAsync();
            Assert.False(task.CanRemove);
            await task.PauseAsync();
            await task.CancelAsync();
            await task.FinishAsync();

            // Each move first enters its "-ing" status, runs the handler if one is set, then
            // enters the final status and raises the plain event. Canceling has no handler here,
            // so Paused>Canceling is followed directly by Canceling>Canceled.
            Assert.Equal(new[] {
                "Created>PrepareToStarting", "handler x", "PrepareToStarting>PrepareToStarted", "PrepareToStarted event",
                "PrepareToStarted>Starting", "Starting>Started", "Started event",
                "Started>Pausing", "pausing in Pausing", "Pausing>Paused", "Paused event",
                "Paused>Canceling", "Canceling>Canceled", "Canceled event",
                "Canceled>Finished", "Finished event"
            }, seen);
            Assert.Contains(nameof(TaskBase.CanPausing), changed);
            Assert.Contains(nameof(TaskBase.Status), changed);
        }

        [Fact]
        public async Task HandlerException_FaultsTask_AndPreparingAgainClearsIt() {
            var task = new TaskBase();
            var error = new InvalidOperationException("start failed");
            Exception faulted = null;
            task.Faulted += (s, e) => faulted = e.Exception;
            // The handler sets e.Exception and returns a completed Task; TryStart still returns
            // true, yet the status ends Faulted.
            task.Starting += (t, e) => { e.Exception = error; return Task.CompletedTask; };
            await task.PrepareToStartAsync();

            Assert.True(await task.TryStart());
            Assert.Equal(TaskStatus.Faulted, task.Status);
            Assert.Same(error, task.LastException);
            Assert.Same(error, faulted);

            // Preparing from Faulted is allowed and resets LastException to null.
            await task.PrepareToStartAsync();
            Assert.Equal(TaskStatus.PrepareToStarted, task.Status);
            Assert.Null(task.LastException);

            var other = new Exception("other");
            // From PrepareToStarted, FaultAsync stores this new exception as LastException.
            await task.FaultAsync(other);
            Assert.Equal(TaskStatus.Faulted, task.Status);
            Assert.Same(other, task.LastException);
        }

        [Fact]
        public async Task Started_ReportsFirstStartOnlyOnce() {
            var task = new TaskBase();
            var firstStarts = new List<bool>();
            task.Started += (s, e) => firstStarts.Add(e.IsFirstStaring);

            await task.PrepareToStartAsync();
            await task.StartAsync();
            await task.PauseAsync();
            // A paused task has to be prepared again before it can start, and this second start
            // reports IsFirstStaring as false.
            await task.PrepareToStartAsync();
            await task.StartAsync();

            Assert.Equal(new[] { true, false }, firstStarts);
        }

        [Fact]
        public async Task ForbiddenMoves_ReturnFalse_AndPauseIsAllowedWhenPrepared() {
            var task = new TaskBase();
            Assert.False(await task.TryStart());
            Assert.False(await task.TryCancelAsync());
            Assert.False(await task.TryPauseAsync());
            Assert.Equal(TaskStatus.Created, task.Status);

            await task.PrepareToStartAsync();
            // From PrepareToStarted, a pause succeeds; from Paused, TryStart returns false.
            Assert.True(await task.TryPauseAsync());
            Assert.Equal(TaskStatus.Paused, task.Status);
            Assert.False(await task.TryStart());
        }

        [Fact]
        public async Task FastPrepare_SkipsHandler_AndForceSetRaisesOnlyStatusChanged() {
            // Built with false, the one setup under which the fast preparation below succeeds.
            var task = new TaskBase(false);
            var handlerCalls = 0;
            var lifecycleEvents = 0;
            var changes = new List<TaskStatus>();
            task.PrepareToStarting += (t, e) => { handlerCalls++; return Task.CompletedTask; };
            task.Started += (s, e) => lifecycleEvents++;
            task.Faulted += (s, e) => lifecycleEvents++;
            task.StatusChanged += (s, e) => changes.Add(e.NewStatus);

            Assert.True(await task.TryFastPrepareToStartAsync());
            Assert.Equal(0, handlerCalls);
            Assert.Equal(new[] { TaskStatus.PrepareToStarting, TaskStatus.PrepareToStarted }, changes);

            var error = new Exception("forced");
            // Forcing Faulted raises no Faulted event; forcing Started afterwards clears
            // LastException to null and raises no Started event.
            await task.ForceSetTaskStatusAsync(TaskStatus.Faulted, error);
            await task.ForceSetTaskStatusAsync(TaskStatus.Started);
            Assert.Equal(0, lifecycleEvents);
            Assert.Equal(TaskStatus.Started, task.Status);
            Assert.Null(task.LastException);
            // From Started, fast preparation is refused.
            Assert.False(await task.TryFastPrepareToStartAsync());
        }
    }
}
