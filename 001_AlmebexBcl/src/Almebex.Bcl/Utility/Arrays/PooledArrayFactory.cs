/*
 * Chooses between pooled and plain arrays for each request. Lengths at or below SizeThreshold get
 * a NonPooledArray, and larger ones get a buffer rented from Pool.
 */
using System;
using System.Buffers;

namespace Almebex.Bcl.Utility.Arrays
{
    public class PooledArrayFactory : IArrayFactory
    {
        protected ArrayPool<byte> Pool { get; }

        protected int SizeThreshold { get; }

        /// <summary>
        /// With a threshold of -1, every length of 0 or more goes to the pool; for example,
        /// CreateNew(0) rents a buffer.
        /// </summary>
        public PooledArrayFactory(ArrayPool<byte> Pool) : this(Pool, -1)
        {
            this.Pool = Pool ?? throw new ArgumentNullException(nameof(Pool));
        }

        public PooledArrayFactory(ArrayPool<byte> Pool, int SizeThreshold)
        {
            this.Pool = Pool ?? throw new ArgumentNullException(nameof(Pool));
            this.SizeThreshold = SizeThreshold;
        }

        public IArray CreateNew(int Length)
        {
            if (Length <= this.SizeThreshold)
                return new NonPooledArray(Length);

            return new PooledArray(this.Pool, Length);
        }
    }
}
