using System.Security.Cryptography;

namespace Almebex.Bcl.Security.KeyDerivation.HKDF
{
    /// <summary>
    /// Represents the RFC 5869 HKDF extract and expand functions using HMAC with SHA512.
    /// </summary>
    /// <seealso cref="Almebex.Bcl.Security.KeyDerivation.HKDF.Hkdf" />
    public class HkdfSha512 : Hkdf
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HkdfSha512"/> class.
        /// </summary>
        public HkdfSha512() : base((byte[] x) => new HMACSHA512(x))
        {

        }
    }
}
