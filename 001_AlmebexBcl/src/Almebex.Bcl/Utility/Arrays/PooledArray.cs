/*
 * Array wrapper whose buffer is rented from an ArrayPool and handed back on Dispose, or otherwise
 * in the finalizer, which also logs the missed disposal. The rented buffer may be longer than
 * Length, but Count is set to Length.
 */
using System;
using System.Buffers;

using Almebex.Bcl.Logging;

namespace Almebex.Bcl.Utility.Arrays
{
    public class PooledArray : AbstractArray
    {
        protected ArrayPool<byte> Pool { get; }

        public PooledArray(ArrayPool<byte> Pool, int Length) : base(Pool.Rent(Length), Length)
        {
            this.Pool = Pool ?? throw new ArgumentNullException(nameof(Pool));
        }

        protected override void Dispose(bool DoActuallyDispose)
        {
            // The IsDisposed check stops a second Dispose from returning the same buffer to the
            // pool twice.
            if (DoActuallyDispose && !this.IsDisposed)
                this.Pool.Return(this.Array, false);

            this.IsDisposed = true;

            // Once Dispose has run, the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        ~PooledArray()
        {
            if (!IsDisposed)
                this.Pool.Return(this.Array, false);

            Logger.Log(this, LogLevel.Information, "A pooled array was not diposed and the finalizer had to run. This may incur a performance penalty.", "Finalize");

            this.IsDisposed = true;
        }
    }
}
