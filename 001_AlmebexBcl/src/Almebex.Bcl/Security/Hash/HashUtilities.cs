/*
 * Creates a new hash object for a HashFlag, either as a .NET HashAlgorithm or as a BouncyCastle
 * IDigest, and accepts only SHA-256 and SHA-512. Both factory methods first check the flag against
 * SupportedAlgorithms and then pick the matching type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Security.Hash
{
    public class HashUtilities
    {
        public static List<HashFlag> SupportedAlgorithms
        {
            get
            {
                // A new list is built on each read, so a caller that changes the returned list
                // does not change later support checks.
                return new List<HashFlag>()
                {
                    HashFlag.Sha256,
                    HashFlag.Sha512
                };
            }
        }

        public static HashAlgorithm Create(HashFlag Algorithm)
        {
            // An unsupported flag throws here, before any hash object is created.
            if (!SupportedAlgorithms.Contains(Algorithm))
                throw new NotSupportedException("THe provided hash algorithm is not supported.");

            // Each call returns a new HashAlgorithm, which the caller owns and must dispose.
            if (Algorithm == HashFlag.Sha256)
                return SHA256.Create();
            else if (Algorithm == HashFlag.Sha512)
                return SHA512.Create();

            throw new Exception("This can only happen if there are more keys in the static supported property than what really is supported.");
        }

        public static IDigest CreateBC(HashFlag Algorithm)
        {
            if (!SupportedAlgorithms.Contains(Algorithm))
                throw new NotSupportedException("THe provided hash algorithm is not supported.");

            if (Algorithm == HashFlag.Sha256)
                return new Sha256Digest();
            else if (Algorithm == HashFlag.Sha512)
                return new Sha512Digest();

            // Reached only if SupportedAlgorithms lists a flag that neither branch above handles.
            throw new Exception("This can only happen if there are more keys in the static supported property than what really is supported.");
        }
    }
}
