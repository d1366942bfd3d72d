/*
 * Adapts System.Random so every draw comes from the operating system's cryptographic generator
 * instead of a seeded sequence. The integer and double methods pull bytes through GetBytes(int),
 * which calls the overridden NextBytes. Each call there opens and disposes a fresh
 * RNGCryptoServiceProvider, so no generator state is kept between calls.
 */
using System;
using System.Security.Cryptography;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Utility
{
    public class CryptoRandom : Random
    {
        public CryptoRandom() : base() { }

        public virtual byte[] GetBytes(int Count)
        {
            var buff = new byte[Count];
            NextBytes(buff);
            return buff;
        }

        /// <summary>
        /// Fills the factory-made array in place through its underlying buffer, writing buff.Count
        /// bytes from offset 0.
        /// </summary>
        public virtual IArray GetBytes(int Count, IArrayFactory ArrayFactory)
        {
            if(ArrayFactory == null)
                throw new ArgumentNullException(nameof(ArrayFactory));

            IArray buff = ArrayFactory.CreateNew(Count);
            using(var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(buff.GetUnderlyingArray(), 0, buff.Count);
            return buff;
        }

        public override void NextBytes(byte[] Buffer)
        {
            if(Buffer == null)
                throw new ArgumentNullException(nameof(Buffer));

            using(var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(Buffer);
        }

        public override int Next()
        {
            // The upper bound is exclusive, so int.MaxValue itself is never returned.
            return Next(0, int.MaxValue);
        }

        public override int Next(int maxValue)
        {
            if(maxValue < 0)
                throw new ArgumentOutOfRangeException(nameof(maxValue));
            return Next(0, maxValue);
        }

        public override int Next(int minValue, int maxValue)
        {
            if(minValue > maxValue)
                throw new ArgumentOutOfRangeException(nameof(minValue));
            // An empty range returns minValue without drawing any bytes, so Next(0) returns 0.
            if(minValue == maxValue)
                return minValue;

            // Rejection sampling avoids modulo bias. For the range 0..10, diff is 10, max is 2^32
            // and remainder is 6, so draws of 4294967290 or more are discarded and the rest map
            // evenly onto 0..9.
            long diff = (long)maxValue - minValue;
            const long max = (1 + (long)uint.MaxValue);
            long remainder = max % diff;

            uint rand;
            do
            {
                var val = GetBytes(4);
                rand = EndianSafeBitConverter.GetUInt(val);
            } while(rand >= max - remainder);
            return (int)(minValue + rand % diff);
        }

        public override double NextDouble()
        {
            var val = GetBytes(4);
            uint rand = EndianSafeBitConverter.GetUInt(val);
            // Dividing by 2^32 rather than uint.MaxValue keeps the result in [0, 1).
            return rand / (1 + (double)uint.MaxValue);
        }
    }
}
