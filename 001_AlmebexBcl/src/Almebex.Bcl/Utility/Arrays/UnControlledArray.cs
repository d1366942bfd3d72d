/*
 * Presents an IArray through IUnControlledArray by forwarding every member to it, without adding
 * any state of its own. Count, contents and disposal state all come from the wrapped instance, so
 * its checks and exceptions pass through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Almebex.Bcl.Utility.Arrays
{
    public class UnControlledArray : IUnControlledArray
    {
        protected IArray UnderlyingArray { get; }

        public int Count => this.UnderlyingArray.Count;

        public byte this[int i]
        {
            get => this.UnderlyingArray[i];
            // Writes go through a cast to IUnManageableArray. The wrapped instance must implement
            // that interface, or the cast throws InvalidCastException.
            set => ((IUnManageableArray) this.UnderlyingArray)[i] = value;
        }

        public UnControlledArray(IArray UnderlyingArray)
        {
            this.UnderlyingArray = UnderlyingArray ?? throw new ArgumentNullException(nameof(UnderlyingArray));
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return this.UnderlyingArray.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.UnderlyingArray.GetEnumerator();
        }

        public byte[] GetUnderlyingArray()
        {
            return this.UnderlyingArray.GetUnderlyingArray();
        }

        public byte[] ToArray()
        {
            return this.UnderlyingArray.ToArray();
        }

        public ArraySegment<byte> ToArraySegment()
        {
            return this.UnderlyingArray.ToArraySegment();
        }
    }
}
