/*
 * Wraps a byte buffer together with a logical length, Count, that may be smaller than the buffer,
 * so callers see only the first Count bytes. Subclasses supply the buffer and decide what
 * Dispose(bool) releases; the base class only reads and sets IsDisposed. The indexer,
 * GetUnderlyingArray, ToArraySegment and ToArray throw ObjectDisposedException once IsDisposed is
 * set. AsUnControlled hands out a wrapper that forwards to this same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Almebex.Bcl.Utility.Arrays
{
    public abstract class AbstractArray : IArray
    {
        protected abstract void Dispose(bool DoActuallyDispose);

        /// <summary>
        /// The buffer may be longer than Count, for example a 16-byte buffer holding a Count of 10.
        /// Bytes past Count are not part of the logical contents.
        /// </summary>
        protected byte[] Array { get; }

        public int Count { get; protected set; }

        public bool IsDisposed { get; protected set; }

        public byte this[int i]
        {
            get
            {
                // Only the upper bound is checked, and it is checked against Count rather than the
                // buffer. With Count 10 on a 16-byte buffer, index 12 throws here even though the
                // buffer could hold it.
                if (i >= this.Count)
                    throw new IndexOutOfRangeException();

                if (this.IsDisposed)
                    throw new ObjectDisposedException(nameof(IArray));

                return this.Array[i];
            }
            set
            {
                if (i >= this.Count)
                    throw new IndexOutOfRangeException();

                if (this.IsDisposed)
                    throw new ObjectDisposedException(nameof(IArray));

                this.Array[i] = value;
            }
        }

        protected AbstractArray(byte[] UnderlyingArray, int Count)
        {
            // Count is assigned before it is validated. An invalid value makes the constructor
            // throw, so no instance is returned with it.
            this.Array = UnderlyingArray ?? throw new ArgumentNullException(nameof(UnderlyingArray));
            this.Count = Count;
            this.IsDisposed = false;

            if (Count < 0)
                throw new ArgumentException("Size must not be negative.", nameof(Count));

            if (Count > this.Array.Length)
                throw new ArgumentException("Size was bigger than the underlying array's size.", nameof(Count));
        }

        public IEnumerator<byte> GetEnumerator()
        {
            for (var i = 0; i < this.Count; ++i)
                yield return this.Array[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Returns the whole buffer, including any bytes past Count, without copying it.
        /// </summary>
        public virtual byte[] GetUnderlyingArray()
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException(nameof(IArray));

            return this.Array;
        }

        public virtual ArraySegment<byte> ToArraySegment()
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException(nameof(IArray));

            // The segment shares the buffer, so writes through it are visible to this instance.
            return new ArraySegment<byte>(this.Array, 0, this.Count);
        }

        public virtual byte[] ToArray()
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException(nameof(IArray));

            // Only the first Count bytes are taken, so the result has exactly Count elements.
            return ArrayUtilities.Copy(this.Array, 0, this.Count);
        }

        /// <summary>
        /// Only moves the logical length within the existing buffer and never reallocates. A
        /// 16-byte buffer therefore accepts any NewSize from 0 to 16.
        /// </summary>
        public virtual void Resize(int NewSize)
        {
            if (NewSize < 0)
                throw new ArgumentException("Size must not be negative.", nameof(NewSize));

            if (NewSize > this.Array.Length)
                throw new ArgumentException("Size was bigger than the underlying array's size.", nameof(NewSize));

            this.Count = NewSize;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        public IUnControlledArray AsUnControlled()
        {
            // The wrapper keeps a reference to this instance, so later Resize and Dispose calls
            // show through it.
            return new UnControlledArray(this);
        }
    }
}
