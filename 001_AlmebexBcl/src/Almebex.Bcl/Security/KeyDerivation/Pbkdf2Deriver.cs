using System;
using System.Security.Cryptography;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyDerivation
{
    /// <summary>
    /// Represents a key deriver using PBKDF2.
    /// </summary>
    public class Pbkdf2Deriver : IPasswordDeriver
    {
        /// <summary>
        /// Gets the default password iterations.
        /// </summary>
        public static int DefaultIterations
        { 
            get
            {
                // Keys derived with the default count only reproduce if this value stays the same,
                // so changing it changes the key for any given password and salt.
                return 100_000;
            }
        }

        /// <summary>
        /// Gets the salt.
        /// </summary>
        /// <value>The salt.</value>
        protected byte[] Salt { get; }

        /// <summary>
        /// Gets the number of iterations to perform.
        /// </summary>
        /// <value>The iterations.</value>
        public int Iterations { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pbkdf2Deriver"/> class.
        /// </summary>
        /// <param name="Iterations">The iterations.</param>
        /// <param name="Salt">The salt.</param>
        public Pbkdf2Deriver(int Iterations, byte[] Salt)
        {
            // Iterations is not checked here. Rfc2898DeriveBytes rejects counts below 1 when
            // Derive runs.
            this.Iterations = Iterations;
            this.Salt = Salt ?? throw new ArgumentNullException(nameof(Salt));
        }

        /// <summary>
        /// Derives the specified password.
        /// </summary>
        /// <param name="Password">The password.</param>
        /// <param name="OutputLength">Length of the output.</param>
        /// <returns>The derived key.</returns>
        public byte[] Derive(byte[] Password, int OutputLength)
        {
            // This Rfc2898DeriveBytes constructor uses HMAC-SHA1 as its PRF.
            using (Rfc2898DeriveBytes derivator = new Rfc2898DeriveBytes(Password, Salt, Iterations))
            {
                var result = derivator.GetBytes(OutputLength);
                // Password is destroyed only after GetBytes has used it, so the caller's array is
                // unusable afterwards.
                Password.Destroy();

                return result;
            }
        }
    }
}
