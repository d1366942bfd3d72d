/*
 * Checks the Argon2 deriver against a known 32-byte key, the rule on memory per lane, the index
 * guard of SensitiveArray, and the CLI's benchmark-argon2 command, both when it succeeds and when
 * it gets too few values.
 */
using Almebex.Bcl.Security.KeyDerivation.Argon2;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Xunit;

namespace Almebex.Tests
{
    public class Argon2Tests
    {
        [Fact]
        public void DerivationMatchesTheReferenceArgon2()
        {
            // The reference implementation's test vector: Argon2i v1.3, t=2, m=65536 KiB, p=1, "password", "somesalt".
            var Deriver = new Argon2Deriver(new Argon2Parameters(2, 65536, 1, Argon2Type.i, EndianSafeBitConverter.GetBytes("somesalt")));

            byte[] Key = Deriver.Derive(EndianSafeBitConverter.GetBytes("password"), 32);

            // Convert.ToHexString yields uppercase digits, so the key is lowercased before
            // comparing it with the expected text.
            Assert.Equal("c1628832147d9720c5bd1cfd61367078729f6dfb6f8fea9ff98158e0d7816ed0", System.Convert.ToHexString(Key).ToLowerInvariant());
        }

        [Fact]
        public void ParametersNeedEightBlocksOfMemoryForEachLane()
        {
            // Argon2 needs at least 8 KiB for each lane; with 2 lanes that is 16 KiB, so a memory
            // cost of 8 must be refused.
            Assert.Throws<System.ArgumentException>(() => new Argon2Parameters(1, 8, 2, Argon2Type.id, new byte[16]));
        }

        [Fact]
        public void SensitiveArrayRefusesANegativeIndex()
        {
            using var Array = new SensitiveArray(4);

            Assert.Throws<System.IndexOutOfRangeException>(() => Array[-1]);
            Assert.Throws<System.IndexOutOfRangeException>(() => Array[-1] = 1);
        }

        [Fact]
        public void BenchmarkPrintsTimeAndParameters()
        {
            // The five values are time cost, memory in KiB, parallelism, salt length in bytes and
            // type, in the order the expected line echoes them back.
            string Output = CliProcess.Run(CliProcess.NewAppDir(), null, "benchmark-argon2", "1", "64", "1", "16", "id");

            Assert.Matches(@"Finished, elapsed: \d+ ms, TimeCost: 1, MemoryCost: 64 KiB, Parallelism: 1, SaltStrength: 16 bytes, Type: id", Output);
        }

        [Fact]
        public void BenchmarkWithTooFewValuesPrintsTheParseMessage()
        {
            // Only two of the five values are given, so the command must print its parse message
            // instead of running.
            string Output = CliProcess.Run(CliProcess.NewAppDir(), null, "benchmark-argon2", "1", "64");

            Assert.Contains("Invalid arguments. (Invalid amount of arguments.)", Output);
        }
    }
}
