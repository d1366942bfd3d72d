using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// An EC-DSA signer/verifier using SHA256 for the message hash and P-521 as the curve.
    /// The key is not cleared upon disposing.
    /// </summary>
    public class EcDsaSha256P521 : EcDsa
    {
        /// <summary>
        /// Constructs an EC-DSA signer/verifier using SHA256 for the message hash and P-521 as the curve.
        /// </summary>
        /// <param name="EcKey">The EC key to use.</param>
        /// <param name="IsForSigning">Whether this instance is for signing or verification.</param>
        /// <exception cref="System.ArgumentException">Thrown if the EC key can't be used.</exception>
        public EcDsaSha256P521(IEcKey EcKey, bool IsForSigning, IArrayFactory ArrayFactory) :
            base(EcKey, SHA256.Create(), new Sha256Digest(), IsForSigning, ArrayFactory)
        {
            // This check runs only after the base constructor has validated and initialised the
            // key. A key on any other curve therefore still throws, but only at this point.
            if (EcKey.CurveId != new EcKeyUtilities().GetIdForNistStrength(521))
            {
                throw new System.ArgumentException("The provided key is not on the P-521 curve");
            }
        }
    }
}
