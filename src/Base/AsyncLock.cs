using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lib.Base.AsyncLock {
    /// <summary>
    /// One holder at a time; later callers wait their turn without blocking a thread. Not tied to a
    /// thread, so it may be released after awaits.
    /// </summary>
    public class AsyncLock {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync() {
            await _semaphore.WaitAsync();
            return new Releaser(_semaphore);
        }

        private class Releaser : IDisposable {
            private readonly SemaphoreSlim _semaphore;

            public Releaser(SemaphoreSlim semaphore) {
                _semaphore = semaphore;
            }

            public void Dispose() {
                _semaphore.Release();
            }
        }
    }
}
