/*
 * Wraps a List<T> so that Add, Remove, Insert and FindAll each run inside lock on SyncRoot.
 * FindAll hands back a new list, so its result can be used after the lock is released.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Lib.Base {
    /// <summary>
    /// Every change and search runs under SyncRoot. Callers that enumerate must hold SyncRoot
    /// themselves.
    /// </summary>
    public class SyncList<T> : IEnumerable<T> {
        private readonly List<T> _items = new List<T>();

        public object SyncRoot { get; } = new object();

        public void Add(T item) {
            lock (SyncRoot) {
                _items.Add(item);
            }
        }

        public bool Remove(T item) {
            lock (SyncRoot) {
                // Returns false when no equal item is present; with duplicates, only the first
                // equal item is removed.
                return _items.Remove(item);
            }
        }

        public void Insert(int index, T item) {
            lock (SyncRoot) {
                _items.Insert(index, item);
            }
        }

        public List<T> FindAll(Predicate<T> match) {
            lock (SyncRoot) {
                return _items.FindAll(match);
            }
        }

        public IEnumerator<T> GetEnumerator() {
            // The List<T> enumerator throws if the list changes while it runs, and no lock is
            // taken here.
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
