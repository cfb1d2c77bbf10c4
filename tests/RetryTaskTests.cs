/*
 * Tests RetryTask.RetryAsync and RetryTask.Retry, called with 2 and 1 as their last two arguments,
 * on logging, how many calls they make, the caller's ref counter, and which exceptions escape when
 * the token is cancelled, when cancellation comes from the work itself, or when the counter
 * already stands at 2.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lib.Tasks;
using Xunit;

namespace Lib.Tasks.Tests {
    public class RetryTaskTests {
        [Fact]
        public async Task RetryAsync_LogsEachFailure_AndRethrowsAfterTheLastTry() {
            var failures = new List<Exception>();
            Func<Task> failing = () => Task.FromException(new InvalidOperationException("boom"));

            // Every call fails, so the test expects three logged failures for the value 2, and the
            // last exception rethrown.
            await Assert.ThrowsAsync<InvalidOperationException>(() => RetryTask.RetryAsync(failing,
                CancellationToken.None, (msg, ex) => { if (ex != null) failures.Add(ex); }, 2, 1));

            Assert.Equal(3, failures.Count);

            var calls = 0;
            // Only the first call fails, so RetryAsync stops after the second call and calls ends
            // at 2.
            await RetryTask.RetryAsync(() => ++calls == 1 ? failing() : Task.CompletedTask,
                CancellationToken.None, (msg, ex) => { }, 2, 1);
            Assert.Equal(2, calls);
        }

        [Fact]
        public async Task RetryAsync_CancelledAfterFailure_ReturnsWithoutThrowing_ButTaskCancellationThrows() {
            var messages = new List<string>();
            Func<Task> failing = () => Task.FromException(new InvalidOperationException("boom"));

            // The token is cancelled from the start, so after the first failure the method returns
            // without throwing; two log messages are expected.
            await RetryTask.RetryAsync(failing, new CancellationToken(true), (msg, ex) => messages.Add(msg), 2, 1);
            Assert.Equal(2, messages.Count);

            // Awaiting a task from Task.FromCanceled throws TaskCanceledException, and RetryAsync
            // is expected to let it escape.
            var canceled = Task.FromCanceled(new CancellationToken(true));
            await Assert.ThrowsAsync<TaskCanceledException>(() =>
                RetryTask.RetryAsync(() => canceled, CancellationToken.None, (msg, ex) => { }, 2, 1));
        }

        [Fact]
        public void Retry_ReturnsAfterOneFailure_AndCountsIntoCallersCounter() {
            var calls = 0;
            var currentRetry = 0;

            // The throw expression fails only the first call; the ref counter shows one retry was
            // used, ending at 1.
            var value = RetryTask.Retry(() => ++calls == 1 ? throw new Exception("once") : 42,
                CancellationToken.None, (msg, ex) => { }, ref currentRetry, 2, 1);

            Assert.Equal(42, value);
            Assert.Equal(1, currentRetry);

            calls = 0;
            var actionRetry = 0;
            RetryTask.Retry(() => { if (++calls == 1) throw new Exception("once"); },
                CancellationToken.None, (msg, ex) => { }, ref actionRetry, 2, 1);
            Assert.Equal(2, calls);
            Assert.Equal(1, actionRetry);
        }

        [Fact]
        public void Retry_CounterAlreadyAtLimit_RethrowsFirstFailure_AndActionRethrowsCancellation() {
            var calls = 0;
            // The counter starts at 2, so the first TimeoutException escapes after a single call.
            var currentRetry = 2;
            Assert.Throws<TimeoutException>(() => RetryTask.Retry<int>(() => { calls++; throw new TimeoutException(); },
                CancellationToken.None, (msg, ex) => { }, ref currentRetry, 2, 1));
            Assert.Equal(1, calls);

            calls = 0;
            var actionRetry = 0;
            // Cancellation thrown by the action escapes at once and leaves the counter at 0.
            Assert.Throws<TaskCanceledException>(() => RetryTask.Retry(() => { calls++; throw new TaskCanceledException(); },
                CancellationToken.None, (msg, ex) => { }, ref actionRetry, 2, 1));
            Assert.Equal(1, calls);
            Assert.Equal(0, actionRetry);
        }
    }
}
