/*
 * Checks the library's key derivation against .NET's own HKDF and a fixed PBKDF2 answer.
 * HkdfSha512 must produce the same bytes as HKDF.DeriveKey. KeyDeriver must give the same result
 * as HKDF over the salt with the password appended. Pbkdf2Deriver must reproduce a known 25-byte
 * output.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.KeyDerivation.HKDF;
using Xunit;

namespace Almebex.Tests
{
    public class KeyDerivationTests
    {
        [Fact]
        public void HkdfSha512AgreesWithDotNet()
        {
            byte[] Key = Encoding.ASCII.GetBytes("input key material");
            byte[] Salt = Encoding.ASCII.GetBytes("some salt");
            byte[] Info = Encoding.ASCII.GetBytes("application info");

            // DeriveKey takes the salt before the key, the reverse of the HKDF.DeriveKey argument
            // order in the assertion. 200 bytes needs four 64-byte SHA-512 blocks, so the chaining
            // between blocks is compared too.
            byte[] Derived = new HkdfSha512().DeriveKey(Salt, Key, Info, 200);

            Assert.Equal(HKDF.DeriveKey(HashAlgorithmName.SHA512, Key, 200, Salt, Info), Derived);
        }

        [Fact]
        public void KeyDeriverWithPasswordSaltsWithIt()
        {
            byte[] Key = Encoding.ASCII.GetBytes("key material");
            byte[] Salt = Encoding.ASCII.GetBytes("salt");
            byte[] Info = Encoding.ASCII.GetBytes("info");

            // Key is passed as a clone so that the original bytes stay untouched for computing the
            // expected value below, whatever CreateKey does with its argument.
            byte[] Derived = new KeyDeriver(HashFlag.Sha256).CreateKey(32, (byte[])Key.Clone(), Salt, Info, Encoding.ASCII.GetBytes("password"));

            // The expected salt is the salt bytes followed by the password bytes, so "salt" and
            // "password" become "saltpassword". The password only changes the salt, not the key
            // material or the info.
            Assert.Equal(HKDF.DeriveKey(HashAlgorithmName.SHA256, Key, 32, Encoding.ASCII.GetBytes("saltpassword"), Info), Derived);
        }

        [Fact]
        public void Pbkdf2DeriverGivesRfc6070Answers()
        {
            // RFC 6070, the vector whose salt .NET accepts (at least 8 bytes).
            var Deriver = new Pbkdf2Deriver(4096, Encoding.ASCII.GetBytes("saltSALTsaltSALTsaltSALTsaltSALTsalt"));

            // The expected hex string has 50 characters, two for each of the 25 requested bytes.
            byte[] Derived = Deriver.Derive(Encoding.ASCII.GetBytes("passwordPASSWORDpassword"), 25);

            Assert.Equal("3d2eec4fe41c849b80c8d83662c0e44a8b291a964cf2f07038", Convert.ToHexString(Derived).ToLowerInvariant());
        }
    }
}
