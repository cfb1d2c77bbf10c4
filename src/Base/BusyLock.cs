using System;
using System.Threading;

namespace Lib.Base {
    /// <summary>
    /// A lock that never waits: Lock() tells through the token's LockGot whether it was free. Not
    /// tied to a thread, so the token may be disposed on another one.
    /// </summary>
    public class BusyLock {
        private int _locked;

        public Token Lock() {
            return new Token(this, Interlocked.CompareExchange(ref _locked, 1, 0) == 0);
        }

        public class Token : IDisposable {
            private readonly BusyLock _owner;

            internal Token(BusyLock owner, bool lockGot) {
                _owner = owner;
                LockGot = lockGot;
            }

            public bool LockGot { get; }

            /// <summary>
            /// Frees the lock only when this token got it.
            /// </summary>
            public void Dispose() {
                if (LockGot) Volatile.Write(ref _owner._locked, 0);
            }
        }
    }
}
