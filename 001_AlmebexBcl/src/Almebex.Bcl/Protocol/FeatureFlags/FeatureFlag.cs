/*
 * Serves as the base for named protocol options whose identity is a non-empty byte code: equality,
 * hashing and conversion to bytes all use that code, while category, name and description are only
 * descriptive. Subclasses pass either raw bytes or a text code, and the text form is remembered so
 * ToString can show text instead of Base64. Callers only ever receive copies of the code.
 */
using System;
using System.Linq;

using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public abstract class FeatureFlag : IEquatable<FeatureFlag>, IEquatable<byte[]>
    {
        protected byte[] Binary { get; }
        public string Category { get; }
        public string Name { get; }
        public string Description { get; }

        public bool IsBinaryUtf8 { get; }

        /// <summary>
        /// The null check runs inside the argument, before conversion. The chained constructor then
        /// sets IsBinaryUtf8 to false and this body sets it to true, so the order matters.
        /// </summary>
        protected FeatureFlag(string Category,
            string Name,
            string Description,
            string Binary) : this(Category, Name, Description, EndianSafeBitConverter.GetBytes(Binary ?? throw new ArgumentNullException(nameof(Binary))))
        {
            this.IsBinaryUtf8 = true;
        }

        protected FeatureFlag(string Category,
            string Name,
            string Description,
            byte[] Binary)
        {
            if (Category == null)
                throw new ArgumentNullException(nameof(Category));
            this.Category = Category;

            if (Name == null)
                throw new ArgumentNullException(nameof(Name));
            this.Name = Name;

            if (Description == null)
                throw new ArgumentNullException(nameof(Description));
            this.Description = Description;

            if (Binary == null)
                throw new ArgumentNullException(nameof(Binary));
            this.Binary = Binary;

            this.IsBinaryUtf8 = false;

            if (Binary.Length == 0)
            {
                throw new ArgumentException("The binary form can't be empty.", nameof(Binary));
            }
        }

        public byte[] GetBytes()
        {
            return this.Binary.Copy();
        }

        public override string ToString()
        {
            if (this.IsBinaryUtf8)
            {
                return EndianSafeBitConverter.GetString(this.Binary);
            }
            else
            {
                return EndianSafeBitConverter.EncodeBase64(this.Binary);
            }
        }

        public override bool Equals(object Other)
        {
            if (Other is FeatureFlag) return Equals((FeatureFlag)Other);
            if (Other is byte[]) return Equals((byte[])Other);
            return false;
        }

        /// <summary>
        /// Uses only the first byte, which always exists because empty codes are rejected; equal
        /// codes share that byte, so hashing agrees with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Binary[0].GetHashCode();
        }

        /// <summary>
        /// For a non-null Other, the null test goes through operator ==, which calls
        /// Other.Equals(null) and ends false, so the comparison goes on.
        /// </summary>
        public bool Equals(FeatureFlag Other)
        {
            if (Other == (FeatureFlag)null) return false;
            if (Object.ReferenceEquals(this, Other)) return true;
            return this.Binary.SequenceEqual(Other.Binary);
        }

        public bool Equals(byte[] Other)
        {
            return this.Binary.SequenceEqual(Other);
        }

        /// <summary>
        /// A null left side equals only a null right side; a null right side reaches Equals and
        /// yields false.
        /// </summary>
        public static bool operator ==(FeatureFlag First, FeatureFlag Second)
        {
            if (Object.ReferenceEquals(First, null))
            {
                return Object.ReferenceEquals(Second, null);
            }
            return First.Equals(Second);
        }

        public static bool operator !=(FeatureFlag First, FeatureFlag Second)
        {
            return !(First == Second);
        }

        public static implicit operator byte[](FeatureFlag Flag)
        {
            if (Flag == (FeatureFlag)null) throw new ArgumentNullException(nameof(Flag));
            return Flag.Binary.Copy();
        }
    }
}
