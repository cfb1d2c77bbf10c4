/*
 * Tests the synchronous SyncTaskBase state machine. A full lifecycle must raise its events in a
 * set order, an exception a handler sets must fault the task until it is prepared again, and
 * forbidden moves must return false. ForceSetTaskStatus must change the status without raising
 * Started or Canceled.
 */
using System;
using System.Collections.Generic;
using Lib.Tasks;
using Xunit;

namespace Lib.Tasks.Tests {
    public class SyncTaskBaseTests {
        [Fact]
        public void Lifecycle_RaisesHandlersAndEventsInOrder() {
            var task = new SyncTaskBase();
            var seen = new List<string>();
            task.PrepareToStarting += (s, e) => seen.Add("preparing " + e.State);
            task.PrepareToStarted += (s, e) => seen.Add("PrepareToStarted");
            task.Starting += (s, e) => seen.Add("starting first " + e.IsFirstStaring);
            task.Started += (s, e) => seen.Add("started first " + e.IsFirstStaring);
            // Reads Status through the sender to show the task is already in Pausing while this
            // handler runs.
            task.Pausing += (s, e) => seen.Add("pausing in " + ((SyncTaskBase)s).Status);
            task.Paused += (s, e) => seen.Add("Paused");
            task.Canceling += (s, e) => seen.Add("canceling");
            task.Canceled += (s, e) => seen.Add("Canceled");
            task.Finished += (s, e) => seen.Add("Finished");

            Assert.True(task.PrepareToStart("x"));
            // A prepared SyncTaskBase can be cancelled or removed but not yet paused; a prepared
            // TaskBase, by contrast, allows pausing.
            Assert.True(task.CanCanceling && task.CanRemove);
            Assert.False(task.CanPausing);
            Assert.True(task.Start());
            Assert.True(task.CanPausing);
            // Once started, the task can no longer be removed.
            Assert.False(task.CanRemove);
            Assert.True(task.Pause());
            Assert.True(task.Cancel());
            Assert.True(task.Finish());

            Assert.Equal(new[] {
                "preparing x", "PrepareToStarted", "starting first True", "started first True",
                "pausing in Pausing", "Paused", "canceling", "Canceled", "Finished"
            }, seen);
            Assert.Equal(TaskStatus.Finished, task.Status);
        }

        [Fact]
        public void HandlerException_FaultsTask_AndPreparingAgainClearsIt() {
            var task = new SyncTaskBase();
            var error = new InvalidOperationException("prepare failed");
            Exception faulted = null;
            var fail = true;
            task.Faulted += (s, e) => faulted = e.Exception;
            // The handler reports failure by setting e.Exception rather than throwing;
            // PrepareToStart still returns true because the move itself was allowed.
            task.PrepareToStarting += (s, e) => { if (fail) e.Exception = error; };

            Assert.True(task.PrepareToStart());
            Assert.Equal(TaskStatus.Faulted, task.Status);
            Assert.Same(error, task.LastException);
            Assert.Same(error, faulted);

            fail = false;
            Assert.True(task.PrepareToStart());
            Assert.Equal(TaskStatus.PrepareToStarted, task.Status);
            Assert.Null(task.LastException);

            Assert.True(task.Fault(error));
            // A second Fault on a task already faulted returns true but keeps the first exception
            // in LastException.
            Assert.True(task.Fault(new Exception("second")));
            Assert.Same(error, task.LastException);
        }

        [Fact]
        public void ForbiddenMoves_ReturnFalse_AndForceSetRaisesNoLifecycleEvent() {
            var task = new SyncTaskBase();
            var lifecycleEvents = 0;
            task.Started += (s, e) => lifecycleEvents++;
            task.Canceled += (s, e) => lifecycleEvents++;
            Assert.False(task.Start());
            Assert.False(task.Cancel());

            task.PrepareToStart();
            Assert.False(task.Pause());
            Assert.Equal(TaskStatus.PrepareToStarted, task.Status);

            // Forces the status back to Created; the counter checks that neither this nor the
            // refused moves raised Started or Canceled.
            task.ForceSetTaskStatus(TaskStatus.Created);
            Assert.Equal(TaskStatus.Created, task.Status);
            Assert.True(task.CanPrepareToStarting);
            Assert.False(task.CanCanceling);
            Assert.Equal(0, lifecycleEvents);
        }
    }
}
