using System;
using System.Runtime.InteropServices;

using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyDerivation.Argon2
{
    /// <summary>
    /// Derives keys with libargon2 through P/Invoke. Each instance holds one fixed
    /// Argon2Parameters, including its salt, so the same password and output length always give the
    /// same key.
    /// </summary>
    public class Argon2Deriver 
        : IPasswordDeriver
    {
        #region Statics 
        /// <summary>
        /// Two native builds are bound, and Environment.Is64BitProcess picks one on every call.
        /// DllImport loads a library only on first use, so the build for the other bitness is never
        /// loaded.
        /// </summary>
        private const string DLLName32 = "libargon2_32";
        private const string DLLName64 = "libargon2_64";

        /// <summary>
        /// All entry points share the *_hash_raw signature: time cost, memory cost in KiB, lane
        /// count, then password, salt and output, each with its length. nuint matches the native
        /// size_t on both bitnesses. The int result is an Argon2Result code.
        /// </summary>
        [DllImport(DLLName32, EntryPoint = "argon2i_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2i32
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, byte[] Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        ); 

        [DllImport(DLLName32, EntryPoint = "argon2d_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2d32
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, byte[] Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName32, EntryPoint = "argon2id_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2id32
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, byte[] Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName64, EntryPoint = "argon2i_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2i64
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, byte[] Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName64, EntryPoint = "argon2d_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2d64
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, byte[] Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName64, EntryPoint = "argon2id_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2id64
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, byte[] Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        /// <summary>
        /// These overloads take the password as a raw pointer. The SensitiveArray path uses them to
        /// hand its unmanaged buffer to native code without a managed copy.
        /// </summary>
        [DllImport(DLLName32, EntryPoint = "argon2i_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2i32
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, IntPtr Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName32, EntryPoint = "argon2d_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2d32
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, IntPtr Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName32, EntryPoint = "argon2id_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2id32
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, IntPtr Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName64, EntryPoint = "argon2i_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2i64
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, IntPtr Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName64, EntryPoint = "argon2d_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2d64
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, IntPtr Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        [DllImport(DLLName64, EntryPoint = "argon2id_hash_raw", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Argon2id64
        (
            uint TimeCost, uint MemoryCost, uint Parallelism, IntPtr Password, nuint PasswordLength, byte[] Salt, nuint SaltLength, byte[] Output, nuint OutputLength
        );

        /// <summary>
        /// Gets the default time cost.
        /// </summary>
        /// <value>The default time cost.</value>
        public static uint DefaultTimeCost
        {
            // The number of passes over memory.
            get { return 6; }
        }

        /// <summary>
        /// Gets the default memory cost.
        /// </summary>
        /// <value>The default memory cost.</value>
        public static uint DefaultMemoryCost
        {
            // Memory is counted in KiB, so 1,048,576 is 1 GiB per derivation. That is half the
            // 2,097,152 KiB cap that Argon2Parameters enforces.
            get { return 1_048_576; }
        }

        /// <summary>
        /// Gets the default parallelism.
        /// </summary>
        /// <value>The default parallelism.</value>
        public static uint DefaultParallelism
        {
            // With the default memory cost, each of the two lanes gets 524,288 KiB.
            get { return 2; }
        }

        /// <summary>
        /// Gets the default type.
        /// </summary>
        /// <value>The default type.</value>
        public static Argon2Type DefaultType
        {
            // argon2id mixes the data-independent (i) and data-dependent (d) passes.
            get { return Argon2Type.id; }
        }
        #endregion

        ///<Summary>
        /// Gets the parameters.
        ///</Summary>
        public Argon2Parameters Parameters
        {
            get;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Argon2Deriver"/> class.
        /// </summary>
        public Argon2Deriver()
            : this(Argon2Parameters.GetDefault())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Argon2Deriver"/> class.
        /// </summary>
        /// <param name="Parameters">The parameters.</param>
        /// <exception cref="ArgumentNullException">Parameters</exception>
        public Argon2Deriver(Argon2Parameters Parameters)
        {
            // Parameters is kept by reference. Argon2Parameters has only getters and hands out
            // copies of its salt.
            if (Parameters == null)
                throw new ArgumentNullException(nameof(Parameters));

            this.Parameters = Parameters;
        }
        
        /// <summary>
        /// Derive a key from a password.
        /// </summary>
        /// <param name="Password">The password to or passphrase to derive the key from.</param>
        /// <param name="OutputLength">Length of the output key.</param>
        /// <returns>A key derived from the given password.</returns>
        /// <exception cref="ArgumentNullException">Password</exception>
        /// <exception cref="ArgumentException">
        /// Output must be at least 4 bytes. - OutputLength
        /// </exception>
        public byte[] Derive(byte[] Password, int OutputLength)
        {
            if (Password == null)
                throw new ArgumentNullException(nameof(Password));
            // libargon2 rejects outputs shorter than 4 bytes with OutputTooShort. Checking here
            // raises an ArgumentException before any native call.
            if (OutputLength < 4)
                throw new ArgumentException("Output must be at least 4 bytes.", nameof(OutputLength));

            byte[] Output = new byte[OutputLength];

            // GetSalt returns a fresh copy of the salt on every call.
            Argon2Result Result = Argon2Derive(Password, Parameters.GetSalt(), Output);
            // The caller's password array is wiped before the result is checked, so it is gone on
            // success and on failure. Callers that still need the password must pass a copy.
            ArrayUtilities.Destroy(Password);
            // On failure the partly written output is wiped before throwing, so no key material is
            // returned.
            if (Result != Argon2Result.Ok)
            {
                ArrayUtilities.Destroy(Output);
                throw new Argon2Exception(Result);
            }

            return Output;
        }

        /// <summary>
        /// Derive a key from a password.
        /// </summary>
        /// <param name="Password">The password to or passphrase to derive the key from.</param>
        /// <param name="OutputLength">Length of the output key.</param>
        /// <returns>A key derived from the given password.</returns>
        /// <exception cref="ArgumentNullException">Password</exception>
        /// <exception cref="ArgumentException">
        /// Output must be at least 4 bytes. - OutputLength
        /// </exception>
        public byte[] Derive(SensitiveArray Password, int OutputLength)
        {
            if (Password == null)
                throw new ArgumentNullException(nameof(Password));
            if (OutputLength < 4)
                throw new ArgumentException("Output must be at least 4 bytes.", nameof(OutputLength));

            byte[] Output = new byte[OutputLength];

            Argon2Result Result = Argon2Derive(Password, Parameters.GetSalt(), Output);
            // This follows the same order as the byte[] overload: the SensitiveArray is cleared
            // before the result is checked.
            Password.Clear();
            if (Result != Argon2Result.Ok)
            {
                ArrayUtilities.Destroy(Output);
                throw new Argon2Exception(Result);
            }

            return Output;
        }

        /// <summary>
        /// Derive a key from a password.
        /// </summary>
        /// <param name="Password">The password to or passphrase to derive the key from, in byte array form.</param>
        /// <param name="Salt">The salt that was used to add randomness to the derived key.</param>
        /// <param name="Output">The place to store the derived key.</param>
        /// <returns>An enum value indicating success with an argon2 operation, or a failiure reason.</returns>
        private Argon2Result Argon2Derive(byte[] Password, byte[] Salt, byte[] Output)
        {
            // The process bitness selects the 32-bit or 64-bit binding.
            if (Environment.Is64BitProcess)
            {
                switch (Parameters.Type)
                {
                    case Argon2Type.i:
                        return (Argon2Result)Argon2i64(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password, (nuint)Password.Length, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    case Argon2Type.d:
                        return (Argon2Result)Argon2d64(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password, (nuint)Password.Length, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    // Any type other than i or d uses argon2id, including values that are not
                    // named members.
                    default:
                        return (Argon2Result)Argon2id64(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password, (nuint)Password.Length, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);
                }
            }
            else
            {
                switch (Parameters.Type)
                {
                    case Argon2Type.i:
                        return (Argon2Result)Argon2i32(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password, (nuint)Password.Length, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    case Argon2Type.d:
                        return (Argon2Result)Argon2d32(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password, (nuint)Password.Length, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    default:
                        return (Argon2Result)Argon2id32(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password, (nuint)Password.Length, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);
                }
            }
        }

        /// <summary>
        /// Derive a key from a password.
        /// </summary>
        /// <param name="Password">The password to or passphrase to derive the key from, in byte array form.</param>
        /// <param name="Salt">The salt that was used to add randomness to the derived key.</param>
        /// <param name="Output">The place to store the derived key.</param>
        /// <returns>An enum value indicating success with an argon2 operation, or a failiure reason.</returns>
        private Argon2Result Argon2Derive(SensitiveArray Password, byte[] Salt, byte[] Output)
        {
            if (Environment.Is64BitProcess)
            {
                switch (Parameters.Type)
                {
                    case Argon2Type.i:
                        // Count is passed as the length, so native code reads that many bytes
                        // starting at UnmanagedPointer.
                        return (Argon2Result)Argon2i64(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password.UnmanagedPointer, (nuint)Password.Count, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    case Argon2Type.d:
                        return (Argon2Result)Argon2d64(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password.UnmanagedPointer, (nuint)Password.Count, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    default:
                        return (Argon2Result)Argon2id64(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password.UnmanagedPointer, (nuint)Password.Count, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);
                }
            }
            else
            { 
                switch (Parameters.Type)
                {
                    case Argon2Type.i:
                        return (Argon2Result)Argon2i32(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password.UnmanagedPointer, (nuint)Password.Count, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);

                    case Argon2Type.d:
                        return (Argon2Result)Argon2d32(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password.UnmanagedPointer, (nuint)Password.Count, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);
                    
                    default:
                        return (Argon2Result)Argon2id32(Parameters.TimeCost, Parameters.MemoryCost, Parameters.Parallelism, Password.UnmanagedPointer, (nuint)Password.Count, Salt, (nuint)Salt.Length, Output, (nuint)Output.Length);
                }
            }
        }
    }
}
