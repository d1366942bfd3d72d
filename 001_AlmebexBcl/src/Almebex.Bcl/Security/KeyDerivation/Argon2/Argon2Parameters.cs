using System;
using System.Collections.Generic;
using System.Text;

using Almebex.Bcl.Protocol;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyDerivation.Argon2
{
    /// <summary>
    /// Holds the cost settings and salt for Argon2 and stores them as a StorageObject named
    /// "Argon2Parameters". Instances are immutable: the salt is copied in and copied out.
    /// </summary>
    public class Argon2Parameters
        : IStorageExportable
    {
        #region Statics
        /// <summary>
        /// Each call draws a new random salt of Constants.DefaultRandomStrength bytes. Two default
        /// instances therefore derive different keys from the same password.
        /// </summary>
        public static Argon2Parameters GetDefault()
        {
            return new Argon2Parameters(
                Argon2Deriver.DefaultTimeCost,
                Argon2Deriver.DefaultMemoryCost,
                Argon2Deriver.DefaultParallelism,
                Argon2Deriver.DefaultType,
                new CryptoRandom().GetBytes(Constants.DefaultRandomStrength)
                );
        }

        /// <summary>
        /// Determines whether the specified StorageObject is argon2 parameters.
        /// </summary>
        /// <param name="Object">The object.</param>
        /// <returns></returns>
        public static bool IsArgon2Parameters(StorageObject Object)
        {
            // A null object yields false instead of throwing.
            return Object?.Name == "Argon2Parameters";
        }

        /// <summary>
        /// Parses the specified Argon2 parameters.
        /// </summary>
        /// <param name="Object">The object.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">Object</exception>
        /// <exception cref="ArgumentException">
        /// The object was not an argon2parameter object. - Object
        /// or
        /// A required entry was encrypted. Decrypt it before parsing. - Object
        /// or
        /// The type could not be parsed. - Object
        /// </exception>
        public static Argon2Parameters Parse(StorageObject Object)
        {
            if (Object == null)
                throw new ArgumentNullException(nameof(Object));
            if (!IsArgon2Parameters(Object))
                throw new ArgumentException("The object was not an argon2parameter object.", nameof(Object));

            // All five entries must be in plain form, because encrypted values would be read as
            // ciphertext.
            if
            (
                Object.Entries["TimeCost"].IsCurrentlyEncrypted ||
                Object.Entries["MemoryCost"].IsCurrentlyEncrypted ||
                Object.Entries["Parallelism"].IsCurrentlyEncrypted ||
                Object.Entries["Type"].IsCurrentlyEncrypted ||
                Object.Entries["Salt"].IsCurrentlyEncrypted
            )
                throw new ArgumentException("A required entry was encrypted. Decrypt it before parsing.", nameof(Object));


            byte[] TimeCostData = Object.Entries["TimeCost"].GetValue();
            byte[] MemoryCostData = Object.Entries["MemoryCost"].GetValue();
            byte[] ParallelismData = Object.Entries["Parallelism"].GetValue();
            Argon2Type Type;
            // The type is stored as its member name (see Export), so renaming an Argon2Type member
            // breaks parsing of stored data. Enum.TryParse also accepts numeric text and undefined
            // numbers. Argon2Deriver then treats such values as argon2id.
            bool TryResult = Enum.TryParse(EndianSafeBitConverter.GetString(Object.Entries["Type"].GetValue()), out Type);
            byte[] Salt = Object.Entries["Salt"].GetValue();

            if (!TryResult)
                throw new ArgumentException("The type could not be parsed.", nameof(Object));

            // Values read from storage go through the constructor, so they are validated like any
            // other input.
            return new Argon2Parameters(
                EndianSafeBitConverter.GetUInt(TimeCostData),
                EndianSafeBitConverter.GetUInt(MemoryCostData),
                EndianSafeBitConverter.GetUInt(ParallelismData),
                Type,
                Salt
                );
        }

        public static bool IsTimeCostValid(uint TimeCost) => TimeCost >= 1;
        /// <summary>
        /// Argon2 needs at least 8 KiB per lane, so with 4 lanes the minimum is 32. The 2,097,152
        /// KiB (2 GiB) cap limits the lane count in practice to 262,144.
        /// </summary>
        public static bool IsMemoryCostValid(uint MemoryCost, uint Parallelism) => MemoryCost >= (8 * Parallelism) && MemoryCost <= 2_097_152;
        /// <summary>
        /// 16,777,215 is 2^24 − 1, the lane limit of libargon2.
        /// </summary>
        public static bool IsParalellismValid(uint Paralellism) => Paralellism >= 1 && Paralellism <= 16_777_215;
        /// <summary>
        /// Only negative lengths fail here. A salt too short for libargon2 is reported by the
        /// library as SaltTooShort at derivation.
        /// </summary>
        public static bool IsSaltStrengthValid(int SaltStrength) => SaltStrength >= 0;
        #endregion

        /// <summary>
        /// Gets the salt.
        /// </summary>
        /// <value>The salt.</value>
        protected byte[] Salt
        {
            get;
        }

        /// <summary>
        /// Gets the time cost.
        /// </summary>
        /// <value>The time cost.</value>
        public uint TimeCost
        {
            get;
        }
        /// <summary>
        /// Gets the memory cost.
        /// </summary>
        /// <value>The memory cost.</value>
        public uint MemoryCost
        {
            get;
        }
        /// <summary>
        /// Gets the parallelism.
        /// </summary>
        /// <value>The parallelism.</value>
        public uint Parallelism
        {
            get;
        }
        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public Argon2Type Type
        {
            get;
        }
        /// <summary>
        /// Gets the length of the salt.
        /// </summary>
        /// <value>The length of the salt.</value>
        public int SaltStrength
        {
            get { return Salt.Length; }
        }

        /// <summary>
        /// Initialize an Argon2 Parameter object.
        /// </summary>
        /// <param name="TimeCost">The time cost.</param>
        /// <param name="MemoryCost">The memory cost.</param>
        /// <param name="Parallelism">The parallelism.</param>
        /// <param name="Type">The type.</param>
        /// <param name="Salt">The salt.</param>
        /// <exception cref="ArgumentException">
        /// Time cost is too small. Must be at least 1. - TimeCost
        /// or
        /// Memory cost is too small. Must be at least 8 times the parallelism. - MemoryCost
        /// or
        /// Memory cost is too big. Must be at most 2,097,152. - MemoryCost
        /// or
        /// Parallelism is too small. Must be at least 1. - Parallelism
        /// or
        /// Parallelism is too big. Must be at most 16,777,215. - Parallelism
        /// </exception>
        /// <exception cref="ArgumentNullException">Salt</exception>
        public Argon2Parameters(uint TimeCost, uint MemoryCost, uint Parallelism, Argon2Type Type, byte[] Salt)
        {
            if (TimeCost < 1)
                throw new ArgumentException("Time cost is too small. Must be at least 1.", nameof(TimeCost));
            // This check runs before the parallelism bounds. A zero parallelism passes it and is
            // caught two checks later. 8 * Parallelism can wrap for very large values, but those
            // values fail the parallelism bound below, so the order only affects which exception
            // is thrown.
            if (MemoryCost < 8 * Parallelism)
                throw new ArgumentException("Memory cost is too small. Must be at least 8 times the parallelism.", nameof(MemoryCost));
            if (MemoryCost > 2_097_152)
                throw new ArgumentException("Memory cost is too big. Must be at most 2,097,152.", nameof(MemoryCost));
            if (Parallelism < 1)
                throw new ArgumentException("Parallelism is too small. Must be at least 1.", nameof(Parallelism));
            if (Parallelism > 16_777_215)
                throw new ArgumentException("Parallelism is too big. Must be at most 16,777,215.", nameof(Parallelism));
            if (Salt == null)
                throw new ArgumentNullException(nameof(Salt));

            this.TimeCost = TimeCost;
            this.MemoryCost = MemoryCost;
            this.Parallelism = Parallelism;
            this.Type = Type;
            // The salt is copied so that later changes to the caller's array do not alter the
            // parameters.
            this.Salt = ArrayUtilities.Copy(Salt);
        }

        /// <summary>
        /// Gets the salt.
        /// </summary>
        /// <returns>The salt used for deriving the key.</returns>
        public byte[] GetSalt()
        {
            return ArrayUtilities.Copy(Salt);
        }

        /// <summary>
        /// Exports the contents of the implementing object within a StorageObject.
        /// </summary>
        /// <returns>A StorageObject containing the information of this object.</returns>
        public StorageObject Export()
        {
            // The entries are written unencrypted because Parse rejects encrypted ones. Type is
            // written as its member name, which Parse reads back with Enum.TryParse.
            var Entries = new List<StorageEntry>()
            {
                new StorageEntry("TimeCost", false, false, EndianSafeBitConverter.GetBytes(this.TimeCost)),
                new StorageEntry("MemoryCost", false, false, EndianSafeBitConverter.GetBytes(this.MemoryCost)),
                new StorageEntry("Parallelism", false, false, EndianSafeBitConverter.GetBytes(this.Parallelism)),
                new StorageEntry("Type", false, false, EndianSafeBitConverter.GetBytes(Type.ToString())),
                new StorageEntry("Salt", false, false, this.Salt)
            };
            return new StorageObject("Argon2Parameters", Entries);
        }
    }
}
