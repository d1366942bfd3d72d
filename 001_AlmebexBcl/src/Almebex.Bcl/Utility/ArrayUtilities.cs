/*
 * Provides byte-array helpers for concatenating, copying, wiping and comparing, working on plain
 * byte arrays, IUnControlledArray wrappers and IArray buffers from an IArrayFactory. Each
 * Concatenate overload first sums the input lengths to size a single output, then block-copies the
 * inputs in order, advancing a running offset. The Copy overloads allocate an exact-size target
 * and copy a range into it. Destroy overwrites buffers in place, and the comparison methods either
 * check every byte (CompareConstantTime) or stop at the first mismatch (Compare). The SecureString
 * comparison joins these: it converts both strings to bytes, compares them in constant time, then
 * wipes both byte copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Runtime.CompilerServices;

using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Utility
{
    public static class ArrayUtilities
    {
        /// <summary>
        /// Returns the byte array through the NonPooledArray conversion, typed as IArray.
        /// </summary>
        public static IArray AsIArray(this byte[] Array)
        {
            return (NonPooledArray)Array;
        }

        /// <summary>
        /// Only the first Count bytes of the wrapper's underlying array are used, so any slack past
        /// Count is left out. For example, Count 3 and Array2 of length 2 give a 5-byte result with
        /// Array2 starting at index 3.
        /// </summary>
        public static byte[] Concatenate(this IUnControlledArray Array1, byte[] Array2)
        {
            byte[] Output = new byte[Array1.Count + Array2.Length];

            int Offset = 0;
            System.Buffer.BlockCopy(Array1.GetUnderlyingArray(), 0, Output, Offset, Array1.Count);
            Offset += Array1.Count;
            System.Buffer.BlockCopy(Array2, 0, Output, Offset, Array2.Length);

            return Output;
        }

        public static byte[] Concatenate(params byte[][] Arrays)
        {
            // The output is sized to the total length up front, so the loop never resizes it. With
            // no arrays the result is empty.
            byte[] Output = new byte[Arrays.Sum(x => x.Length)];

            int Offset = 0;
            for (int i = 0; i < Arrays.Length; i++)
            {
                byte[] Array = Arrays[i];
                System.Buffer.BlockCopy(Array, 0, Output, Offset, Array.Length);
                // The running offset puts each array directly after the previous one; lengths 4, 0
                // and 2 place them at offsets 0, 4 and 4.
                Offset += Array.Length;
            }

            return Output;
        }

        public static byte[] Concatenate(params IUnControlledArray[] Arrays)
        {
            byte[] Output = new byte[Arrays.Sum(x => x.Count)];

            int Offset = 0;
            for (int i = 0; i < Arrays.Length; i++)
            {
                IUnControlledArray Array = Arrays[i];
                System.Buffer.BlockCopy(Array.GetUnderlyingArray(), 0, Output, Offset, Array.Count);
                Offset += Array.Count;
            }

            return Output;
        }

        public static IArray Concatenate(this IArrayFactory ArrayFactory, params IUnControlledArray[] Arrays)
        {
            int OutputLength = Arrays.Sum(x => x.Count);
            // The output comes from the factory, and the copies write into its underlying array
            // starting at index 0.
            IArray Output = ArrayFactory.CreateNew(OutputLength);

            int Offset = 0;
            for (int i = 0; i < Arrays.Length; i++)
            {
                IUnControlledArray Array = Arrays[i];
                System.Buffer.BlockCopy(Array.GetUnderlyingArray(), 0, Output.GetUnderlyingArray(), Offset, Array.Count);
                Offset += Array.Count;
            }

            return Output;
        }

        public static IArray Concatenate(this IArrayFactory ArrayFactory, params byte[][] Arrays)
        {
            int OutputLength = Arrays.Sum(x => x.Length);
            IArray Output = ArrayFactory.CreateNew(OutputLength);

            int Offset = 0;
            for (int i = 0; i < Arrays.Length; i++)
            {
                byte[] Array = Arrays[i];
                System.Buffer.BlockCopy(Array, 0, Output.GetUnderlyingArray(), Offset, Array.Length);
                Offset += Array.Length;
            }

            return Output;
        }

        public static byte[] Concatenate(this IEnumerable<byte[]> Arrays)
        {
            // The sequence is enumerated twice, once here to size the output and once in the loop
            // to copy, so it must yield the same arrays both times.
            byte[] Output = new byte[Arrays.Sum(x => x.Length)];

            int Offset = 0;
            foreach (byte[] Array in Arrays)
            {
                System.Buffer.BlockCopy(Array, 0, Output, Offset, Array.Length);
                Offset += Array.Length;
            }

            return Output;
        }

        public static IArray Concatenate(this IArrayFactory ArrayFactory, IEnumerable<IUnControlledArray> Arrays)
        {
            // As with the byte[] sequence overload, the sequence is enumerated twice and must
            // yield the same wrappers with the same Count both times.
            int OutputLength = Arrays.Sum(x => x.Count);
            IArray Output = ArrayFactory.CreateNew(OutputLength);

            int Offset = 0;
            foreach (IUnControlledArray Array in Arrays)
            {
                System.Buffer.BlockCopy(Array.GetUnderlyingArray(), 0, Output.GetUnderlyingArray(), Offset, Array.Count);
                Offset += Array.Count;
            }

            return Output;
        }

        public static byte[] Copy(this byte[] Array)
        {
            return Copy(Array, 0, Array.Length);
        }

        public static byte[] Copy(this byte[] Array, int Offset, int Count)
        {
            byte[] Output = new byte[Count];
            // BlockCopy throws if Offset plus Count runs past the end of the source, and a
            // negative Count fails at the allocation above.
            System.Buffer.BlockCopy(Array, Offset, Output, 0, Output.Length);
            return Output;
        }

        public static byte[] Copy(this IUnControlledArray Array, int Offset, int Count)
        {
            byte[] Output = new byte[Count];
            System.Buffer.BlockCopy(Array.GetUnderlyingArray(), Offset, Output, 0, Output.Length);
            return Output;
        }

        public static IArray Copy(this IUnControlledArray Array, IArrayFactory ArrayFactory)
        {
            return Copy(Array, 0, Array.Count, ArrayFactory);
        }

        public static IArray Copy(this IUnControlledArray Array, int Offset, int Count, IArrayFactory ArrayFactory)
        {
            IArray Output = ArrayFactory.CreateNew(Count);
            // The copy length is the Count of the array the factory returned, not the Count
            // argument.
            System.Buffer.BlockCopy(Array.GetUnderlyingArray(), Offset, Output.GetUnderlyingArray(), 0, Output.Count);
            return Output;
        }

        /// <summary>
        /// NoOptimization stops the JIT from optimizing this method. Both passes stay as written,
        /// so the buffer is first set to 0xFF and then to zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public static void Destroy(this byte[] Array)
        {
            for (int i = 0; i < Array.Length; i++)
            {
                Array[i] = 0xFF;
            }
            for (int i = 0; i < Array.Length; i++)
            {
                Array[i] = 0;
            }
        }

        /// <summary>
        /// Same two passes as the managed overload, over Length bytes starting at the pointer. The
        /// caller must make sure that many bytes are writable.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public static unsafe void Destroy(byte* Array, int Length)
        {
            for (int i = 0; i < Length; i++)
            {
                Array[i] = 0xFF;
            }
            for (int i = 0; i < Length; i++)
            {
                Array[i] = 0;
            }
        }

        /// <summary>
        /// A single pass that sets each element to default(T), so a struct array ends up all
        /// default values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoOptimization)]
        public static void Destroy<T>(this T[] Array) where T : struct
        {
            for (int i = 0; i < Array.Length; i++)
            {
                Array[i] = default(T);
            }
        }

        [MethodImpl(MethodImplOptions.NoOptimization)]
        public static bool CompareConstantTime(this byte[] Array1, byte[] Array2)
        {
            if (Array1 == null)
            {
                throw new ArgumentNullException("Array1");
            }
            if (Array2 == null)
            {
                throw new ArgumentNullException("Array2");
            }

            // A length mismatch returns at once, so the time taken depends on the lengths but not
            // on the contents.
            if (Array1.Length != Array2.Length)
            {
                return false;
            }

            int bitsToLookAt = 0;
            for (int i = 0; i < Array1.Length; i++)
            {
                // Each XOR is zero only for equal bytes, and OR keeps any set bit. For [1,2]
                // against [1,3] the loop gives 0 | (2^3) = 1, so the result is false, and every
                // index is still visited.
                bitsToLookAt |= Array1[i] ^ Array2[i];
            }

            return bitsToLookAt == 0;
        }

        [MethodImpl(MethodImplOptions.NoOptimization)]
        public static bool CompareConstantTime(this byte[] Array1, IUnControlledArray Array2)
        {
            if (Array1 == null)
            {
                throw new ArgumentNullException("Array1");
            }
            if (Array2 == null)
            {
                throw new ArgumentNullException("Array2");
            }

            if (Array1.Length != Array2.Count)
            {
                return false;
            }

            int bitsToLookAt = 0;
            for (int i = 0; i < Array1.Length; i++)
            {
                // Reads the second operand through the wrapper's indexer over its Count elements,
                // with the same OR-accumulation as the byte[] overload.
                bitsToLookAt |= Array1[i] ^ Array2[i];
            }

            return bitsToLookAt == 0;
        }

        /// <summary>
        /// Returns at the first unequal element, so unlike CompareConstantTime its running time
        /// depends on where the first difference is. Two empty lists compare equal.
        /// </summary>
        public static bool Compare<T>(this IReadOnlyList<T> Array1, IReadOnlyList<T> Array2) where T : IEquatable<T>
        {
            if (Array1 == null)
            {
                throw new ArgumentNullException("Array1");
            }
            if (Array2 == null)
            {
                throw new ArgumentNullException("Array2");
            }
            if (Array1.Count != Array2.Count)
            {
                return false;
            }

            for (int i = 0; i < Array1.Count; i++)
            {
                if (!Array1[i].Equals(Array2[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool Compare<T>(this T[] Array1, T[] Array2) where T : IEquatable<T>
        {
            if (Array1 == null)
            {
                throw new ArgumentNullException("Array1");
            }
            if (Array2 == null)
            {
                throw new ArgumentNullException("Array2");
            }
            if (Array1.Length != Array2.Length)
            {
                return false;
            }

            for (int i = 0; i < Array1.Length; i++)
            {
                if (!Array1[i].Equals(Array2[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool Compare(this IUnControlledArray Array1, IUnControlledArray Array2)
        {
            if (Array1 == null)
            {
                throw new ArgumentNullException("Array1");
            }
            if (Array2 == null)
            {
                throw new ArgumentNullException("Array2");
            }
            if (Array1.Count != Array2.Count)
            {
                return false;
            }

            for (int i = 0; i < Array1.Count; i++)
            {
                // Compares Count elements through each wrapper's indexer with early exit.
                if (!Array1[i].Equals(Array2[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool Compare(this SecureString String1, SecureString String2)
        {
            if (String1 == null)
            {
                throw new ArgumentNullException("String1");
            }
            if (String2 == null)
            {
                throw new ArgumentNullException("String2");
            }
            // Different lengths return false before any conversion, so no byte copies are made in
            // that case.
            if (String1.Length != String2.Length)
            {
                return false;
            }

            byte[] Input1Array = EndianSafeBitConverter.GetBytes(String1);
            try
            {
                byte[] Input2Array = EndianSafeBitConverter.GetBytes(String2);
                // The nested try/finally blocks make sure the first byte copy is wiped even if
                // converting the second string throws. Whether the comparison returns or throws,
                // both copies are overwritten before the method exits.
                try
                {
                    return CompareConstantTime(Input1Array, Input2Array);
                }
                finally
                {
                    Destroy(Input2Array);
                }
            }
            finally
            {
                Destroy(Input1Array);
            }
        }
    }
}
