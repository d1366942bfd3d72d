/*
 * Keeps weak references to registered IDisposable and IClearable objects and, on DisposeAll,
 * disposes or clears each one that is still alive. Registration does not keep an object alive, so
 * any that have already been collected are skipped. All list access happens under one lock object.
 * Once DisposeAll completes, the lists are emptied, IsDisposed is set, and any later Add throws
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;

using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Utility
{
    public class DisposableManager : IDisposable
    {
        protected List<WeakReference<IDisposable>> Disposables { get; }
        protected List<WeakReference<IClearable>> Clearables { get; }

        protected object Sync { get; }

        public bool IsDisposed { get; private set; }

        public DisposableManager()
        {
            this.Disposables = new List<WeakReference<IDisposable>>();
            this.Clearables = new List<WeakReference<IClearable>>();
            this.Sync = new object();
        }

        public void Add(IDisposable Value)
        {
            if (Value == null)
            {
                throw new ArgumentNullException("Value");
            }

            lock (Sync)
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("DisposableManager");
                }
                // Storing only a weak reference means the manager never extends the object's
                // lifetime.
                Disposables.Add(new WeakReference<IDisposable>(Value));
            }
        }

        public void Add(IClearable Value)
        {
            if (Value == null)
            {
                throw new ArgumentNullException("Value");
            }

            lock (Sync)
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("DisposableManager");
                }
                Clearables.Add(new WeakReference<IClearable>(Value));
            }
        }

        public void Add(IEnumerable<IDisposable> Values)
        {
            if (Values == null)
            {
                throw new ArgumentNullException("Values");
            }

            // The lock is held across the whole batch; the inner Add takes the same lock again,
            // which Monitor allows on the same thread. If a null item is met, the items added
            // before it stay registered.
            lock (Sync)
            {
                foreach (IDisposable Value in Values)
                {
                    Add(Value);
                }
            }
        }

        public void Add(IEnumerable<IClearable> Values)
        {
            if (Values == null)
            {
                throw new ArgumentNullException("Values");
            }

            lock (Sync)
            {
                foreach (IClearable Value in Values)
                {
                    Add(Value);
                }
            }
        }

        public void DisposeAll()
        {
            lock (Sync)
            {
                // Disposables are handled before clearables. If a Dispose or Clear call throws,
                // the lock is released, IsDisposed stays false and both lists keep their entries.
                foreach (WeakReference<IDisposable> Value in Disposables)
                {
                    if (Value.TryGetTarget(out IDisposable Target))
                    {
                        Target.Dispose();
                    }
                }
                foreach (WeakReference<IClearable> Value in Clearables)
                {
                    if (Value.TryGetTarget(out IClearable Target))
                    {
                        Target.Clear();
                    }
                }

                // A later DisposeAll finds empty lists and only sets the flag again.
                IsDisposed = true;

                Disposables.Clear();
                Clearables.Clear();
            }
        }

        public void Dispose()
        {
            lock (Sync)
            {
                Dispose(true);
            }
        }

        protected virtual void Dispose(bool Disposing)
        {
            // Runs DisposeAll only when Disposing is true and the manager is not already disposed,
            // so a repeated Dispose does nothing.
            if (!IsDisposed)
            {
                if (Disposing)
                {
                    DisposeAll();
                }
            }
        }
    }
}
