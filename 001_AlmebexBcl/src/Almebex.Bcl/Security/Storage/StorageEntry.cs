/*
 * Holds a single named byte value together with two flags: whether it should be encrypted and
 * whether it already is. It hands out only copies of the value, and Clear wipes the stored bytes.
 * Its binary footprint feeds the signing of the container, and equality compares keys and values,
 * the values through CompareConstantTime.
 */
namespace Almebex.Bcl.Security.Storage
{
    using System;
    using Almebex.Bcl.Security.Utility;
    using Almebex.Bcl.Utility;

    public class StorageEntry : IClearable, IEquatable<StorageEntry>
    {
        public StorageEntry(string Key, bool ShouldValueBeEncrypted, bool IsCurrentlyEncrypted, byte[] Value)
        {
            if (string.IsNullOrWhiteSpace(Key))
            {
                throw new ArgumentException("The key can't be null or empty.", nameof(Key));
            }

            this.Key = Key;
            this.ShouldValueBeEncrypted = ShouldValueBeEncrypted;
            this.IsCurrentlyEncrypted = IsCurrentlyEncrypted;
            // The array is stored as given, not copied, so whoever created it still holds a
            // reference to the same bytes.
            this.Value = Value ?? throw new ArgumentNullException(nameof(Value));
            this.IsCleared = false;
        }

        protected byte[] Value { get; }

        public string Key { get; }

        public bool ShouldValueBeEncrypted { get; }

        public bool IsCurrentlyEncrypted { get; }

        public bool IsCleared { get; protected set; }

        /// <summary>
        /// After this call GetValue throws, and the stored bytes are destroyed.
        /// </summary>
        public void Clear()
        {
            this.IsCleared = true;
            this.Value.Destroy();
        }

        /// <summary>
        /// Layout: uint key length, key bytes, uint value length, a copy of the value, a ushort 1,
        /// then one byte for ShouldValueBeEncrypted.
        /// </summary>
        public byte[] GetBinaryFootprint()
        {
            byte[] key = EndianSafeBitConverter.GetBytes(this.Key);

            return new[]
            {
                EndianSafeBitConverter.GetBytes((uint)key.Length),
                key,
                EndianSafeBitConverter.GetBytes((uint)this.Value.Length),
                this.Value.Copy(),
                EndianSafeBitConverter.GetBytes((ushort)1),
                new[] { EndianSafeBitConverter.GetByte(this.ShouldValueBeEncrypted) },
            }.Concatenate();
        }

        /// <exception cref="InvalidOperationException">
        /// The class has been cleared.
        /// </exception>
        public byte[] GetValue()
        {
            if (this.IsCleared)
            {
                throw new InvalidOperationException("The class has been cleared.");
            }

            // A copy, so a caller destroying the result does not wipe the stored value.
            return this.Value.Copy();
        }

        #region IEquatable And Friends

        public bool Equals(StorageEntry other)
        {
            if (other is null)
            {
                return false;
            }

            return this.Key == other.Key
                && this.Value.CompareConstantTime(other.Value);
        }

        public override bool Equals(object obj)
        {
            return obj is StorageEntry storageEntry
                && this.Equals(storageEntry);
        }

        public override int GetHashCode()
        {
            // Uses only the key, which stays consistent with Equals because equal entries always
            // have equal keys.
            return this.Key.GetHashCode();
        }

        public override string ToString()
        {
            return "Storage entry: " + this.Key;
        }

        public static bool operator ==(StorageEntry First, StorageEntry Second)
        {
            // Two null operands are equal; one null operand is not equal to an instance.
            if (First is null)
            {
                return Second is null;
            }

            return First.Equals(Second);
        }

        public static bool operator !=(StorageEntry First, StorageEntry Second)
        {
            return !(First == Second);
        }

        #endregion IEquatable And Friends
    }
}
