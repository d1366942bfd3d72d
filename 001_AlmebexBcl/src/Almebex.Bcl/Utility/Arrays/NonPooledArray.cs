/*
 * Array wrapper over a buffer owned only by the garbage collector. Disposing it just sets
 * IsDisposed, and the buffer is left to whoever passed it in.
 */
using System;

namespace Almebex.Bcl.Utility.Arrays
{
    public class NonPooledArray : AbstractArray
    {
        /// <summary>
        /// A null Base gives a length of 0 here, and the base constructor then throws
        /// ArgumentNullException.
        /// </summary>
        public NonPooledArray(byte[] Base) : this(Base, Base?.Length ?? 0)
        {
        }

        public NonPooledArray(int Length) : this(new byte[Length], Length)
        {
        }

        public NonPooledArray(byte[] Base, int Length) : base(Base, Length)
        {
        }

        protected override void Dispose(bool DoActuallyDispose)
        {
            this.IsDisposed = true;
        }
        
        public static implicit operator NonPooledArray(byte[] Array) => new NonPooledArray(Array);
    }
}
