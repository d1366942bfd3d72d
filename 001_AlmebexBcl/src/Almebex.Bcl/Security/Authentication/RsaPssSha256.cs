using Org.BouncyCastle.Crypto.Digests;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// An RSA-PSS signer / verifier using SHA-256.
    /// </summary>
    public class RsaPssSha256 : RsaPss
    {
        /// <summary>
        /// Constructs an RSA-PSS signer/verifier using SHA-256.
        /// </summary>
        /// <param name="RsaKey">The RSA key to use.</param>
        /// <param name="IsForSigning">Whether this instance is for signing or verification.</param>
        /// <exception cref="ArgumentException">Thrown if the RSA key can't be used.</exception>
        public RsaPssSha256(IRsaKey RsaKey, bool IsForSigning, IArrayFactory ArrayFactory) :
            base(RsaKey, new Sha256Digest(), IsForSigning, ArrayFactory) { }
    }
}
