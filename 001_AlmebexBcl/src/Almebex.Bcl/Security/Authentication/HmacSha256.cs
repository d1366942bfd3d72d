using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Security.Cryptography;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// A message authenticator that using HMACSHA256 as the underlying hash.
    /// </summary>
    public class HmacSha256 : MessageAuthenticator
    {
        /// <summary>
        /// The proper key size.
        /// </summary>
        public static int KeySize
        {
            // The base constructor rejects any key whose length is not exactly this many bytes.
            get { return 64; }
        }

        /// <summary>
        /// The flag telling you to which authentication option this instance corresonds to.
        /// </summary>
        public static AuthenticationFlag CorrespondingFlag
        {
            get { return AuthenticationFlag.HmacSha256; }
        }

        /// <summary>
        /// Paralleliseable is true and signatures are 32 bytes, the HMAC-SHA256 output size.
        /// </summary>
        public HmacSha256(byte[] Key, IArrayFactory ArrayFactory) : base(Key, true, KeySize, 32, ArrayFactory) { }

        /// <summary>
        /// Calculates a signature for the given data. 
        /// </summary>
        /// <param name="Data">The data to be signed.</param>
        /// <returns>A signature of the given data.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the provided data was null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if this authenticator was already cleared.</exception>
        public override IArray CalculateSignature(IUnControlledArray Data)
        {
            if(Data == null)
            {
                throw new ArgumentNullException(nameof(Data));
            }
            // Clear destroys Key, so no HMAC may be computed after it.
            if (IsCleared)
            {
                throw new InvalidOperationException("The message authenticator was cleared.");
            }

            // A new HMACSHA256 is made per call and disposed afterwards. No hash state is shared
            // between calls, which fits this instance being marked paralleliseable.
            using (var CurrentHmac = new HMACSHA256(Key))
            {
                return ArrayUtilities.AsIArray(CurrentHmac.ComputeHash(Data.GetUnderlyingArray(), 0, Data.Count));
            }
        }

        /// <summary>
        /// Checks whether the Hash equals the calculated hash for the data.
        /// </summary>
        /// <param name="Hash">The hash to use for comparison.</param>
        /// <param name="Data">The data in question.</param>
        /// <returns>True if the hashes are the same.</returns>
        /// <exception cref="ArgumentNullException">Thrown if either agument is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if this authenticator was already cleared.</exception>
        public override bool VerifySignature(IUnControlledArray Hash, IUnControlledArray Data)
        {
            if(Hash == null)
            {
                throw new ArgumentNullException(nameof(Hash));
            }
            if (Data == null)
            {
                throw new ArgumentNullException(nameof(Data));
            }
            if (IsCleared)
            {
                throw new InvalidOperationException("The message authenticator was cleared.");
            }

            using (var CurrentHmac = new HMACSHA256(Key))
            {
                // The constant-time comparison keeps how long it takes from depending on where the
                // two values first differ.
                return ArrayUtilities.CompareConstantTime(CurrentHmac.ComputeHash(Data.GetUnderlyingArray(), 0, Data.Count), Hash);
            }
        }
    }
}
