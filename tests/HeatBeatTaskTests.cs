/*
 * Checks a HeatBeatTask made with true, 20 and Created. No HeatBeatWhenStarted tick may come while
 * it is only prepared, at least one must come after StartAsync, and the count must stay still
 * after StopHeartBeat.
 */
using System.Threading;
using System.Threading.Tasks;
using Lib.Tasks;
using Xunit;

namespace Lib.Tasks.Tests {
    public class HeatBeatTaskTests {
        [Fact]
        public async Task TicksOnceStarted_AndNoMoreAfterStop() {
            using (var task = new HeatBeatTask(true, 20, TaskStatus.Created)) {
                var ticks = 0;
                var ticked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                task.HeatBeatWhenStarted += (s, e) => {
                    Interlocked.Increment(ref ticks);
                    ticked.TrySetResult(true);
                };

                await task.PrepareToStartAsync();
                await Task.Delay(100);
                Assert.Equal(0, Volatile.Read(ref ticks));

                await task.StartAsync();
                // WhenAny returns whichever task finishes first, so Same fails if the ten-second
                // delay wins.
                Assert.Same(ticked.Task, await Task.WhenAny(ticked.Task, Task.Delay(10000)));

                task.StopHeartBeat();
                // This first wait lets a tick already in flight land before the baseline is read.
                await Task.Delay(100);
                var afterStop = Volatile.Read(ref ticks);
                await Task.Delay(200);
                Assert.Equal(afterStop, Volatile.Read(ref ticks));
            }
        }
    }
}
