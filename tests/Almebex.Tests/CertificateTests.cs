/*
 * Tests certificate generation, storage and trust, both through the CLI process and through the
 * library directly. GenerateCertificate is the shared helper, also used by DiffieHellmannTests. It
 * runs generate-certificate in a new application directory with cheap Argon2 settings and returns
 * that directory. Later steps load its CertStorage.xml with XmlStorageContainer.Load and unlock it
 * through FixedPassword. Tests that skip the CLI build a container in a temporary folder with the
 * same small Argon2 parameters. Entries can be added only after InitializeAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.HighLevel.Utility;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.KeyDerivation.Argon2;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using Xunit;

namespace Almebex.Tests
{
    public class CertificateTests
    {
        /// <summary>
        /// Answers the store's password request with a fixed password.
        /// </summary>
        public sealed class FixedPassword : IPasswordProvider
        {
            private readonly string Password;

            public FixedPassword(string Password) => this.Password = Password;

            public Task<byte[]> GetPasswordAsync(CancellationToken Cancel) => Task.FromResult(EndianSafeBitConverter.GetBytes(Password));
        }

        /// <summary>
        /// Generates a certificate with the CLI into a new application directory, as a user does.
        /// </summary>
        public static string GenerateCertificate(string Name, string Password, params string[] Options)
        {
            string AppDir = CliProcess.NewAppDir();
            // The password is written twice because the command asks for it and then for its
            // confirmation. The -d values give one pass over 64 KiB with one lane, a 16-byte salt
            // and type id.
            string Output = CliProcess.Run(AppDir, Password + "\n" + Password + "\n",
                new[] { "generate-certificate", Name }.Concat(Options).Concat(new[] { "-d", "1", "64", "1", "16", "id" }).ToArray());
            // The success line names the full store path, so a failed run stops the test here,
            // before the directory is returned.
            Assert.Contains("Certificate saved at \"" + Path.Combine(AppDir, "CertStorage.xml") + "\"", Output);
            return AppDir;
        }

        [Theory]
        [InlineData("CAL-ECDSA-SHA256-P521")]
        [InlineData("CAL-RSA4096-PSS-SHA256")]
        public async Task GeneratedCertificateIsReadBackAndSigns(string Type)
        {
            // -e 2030 1 31 sets the expiry as year, month and day, which is checked against
            // ValidUntil below.
            string AppDir = GenerateCertificate("Alice", "secret", "-t", Type, "-e", "2030", "1", "31");
            var Container = XmlStorageContainer.Load(Path.Combine(AppDir, "CertStorage.xml"));
            // The password used at generation must be given here; a different one makes
            // InitializeAsync throw, as StoreRefusesAWrongPassword shows.
            await Container.InitializeAsync(new FixedPassword("secret"), CancellationToken.None);

            // Single also checks that the new store holds exactly one certificate that can sign.
            ICertificate Certificate = new CertificateStorageManager(new AlmebexCertificateFactory(), Container).GetCertificatesWithSinging().Single();
            IMessageSigner Signer = Certificate.CreateSigner();
            IMessageVerifier Verifier = Certificate.CreateVerifier();
            IArray Data = EndianSafeBitConverter.GetBytes("some data to sign").AsIArray();
            IArray Signature = Signer.CalculateSignature(Data);

            Assert.Equal("Alice", Certificate.ClientName);
            Assert.Equal(Type, Certificate.CertificateAlgorithm.ToString());
            Assert.Equal(new DateTime(2030, 1, 31), Certificate.ValidUntil);
            Assert.True(Verifier.VerifySignature(Signature, Data));
            // The same signature over other data must fail, so the check depends on the data and
            // not only on the key.
            Assert.False(Verifier.VerifySignature(Signature, EndianSafeBitConverter.GetBytes("other data").AsIArray()));
        }

        [Fact]
        public async Task BlacklistingATrustedCertificateRevokesTrust()
        {
            // These Argon2 values match the -d options that GenerateCertificate passes to the CLI.
            var Container = XmlStorageContainer.CreateWithArgon2(new Argon2Parameters(1, 64, 1, Argon2Type.id, new byte[16]), Path.Combine(TransferTests.NewFolder(), "CertStorage.xml"));
            await Container.InitializeAsync(new FixedPassword("secret"), CancellationToken.None);
            var Manager = new CertificateStorageManager(new AlmebexCertificateFactory(), Container);
            // Bob's certificate is only generated in memory and is never stored as one of our own.
            ICertificate Other = new AlmebexCertificateFactory().Generate("Bob", DateTime.Now.AddYears(1), CertificateFlag.Almebex, AsymmetricAuthenticationFlag.EcDsaSha256P521);

            Manager.AddTrusted(Other);
            Assert.Equal(CertificateTrustResult.Trusted, await Manager.IsTrustedAsync(Other));
            // Adding the certificate to the blacklist after AddTrusted must turn Trusted into
            // Untrusted.
            Manager.AddBlacklisted(Other);
            Assert.Equal(CertificateTrustResult.Untrusted, await Manager.IsTrustedAsync(Other));
        }

        [Fact]
        public void NullStorageEntriesAreEqual()
        {
            StorageEntry Entry = null;

            // Both operators must work on a null StorageEntry without throwing, giving true for ==
            // null and false for != null.
            Assert.True(Entry == null);
            Assert.False(Entry != null);
        }

        [Fact]
        public void StoreAddsNothingBeforeItIsInitialized()
        {
            var Container = XmlStorageContainer.CreateWithArgon2(new Argon2Parameters(1, 64, 1, Argon2Type.id, new byte[16]), Path.Combine(TransferTests.NewFolder(), "CertStorage.xml"));
            var Manager = new CertificateStorageManager(new AlmebexCertificateFactory(), Container);
            ICertificate Own = new AlmebexCertificateFactory().Generate("Alice", DateTime.Now.AddYears(1), CertificateFlag.Almebex, AsymmetricAuthenticationFlag.EcDsaSha256P521);

            // InitializeAsync was never called, so AddOwn must throw instead of writing to a
            // locked store.
            Assert.Throws<InvalidOperationException>(() => Manager.AddOwn(Own));
        }

        [Fact]
        public async Task StoreRefusesAWrongPassword()
        {
            string AppDir = GenerateCertificate("Alice", "secret");
            var Container = XmlStorageContainer.Load(Path.Combine(AppDir, "CertStorage.xml"));

            // A wrong password shows as MessageAuthenticationFailedException thrown from
            // InitializeAsync.
            await Assert.ThrowsAsync<MessageAuthenticationFailedException>(() => Container.InitializeAsync(new FixedPassword("wrong"), CancellationToken.None));
        }

        [Fact]
        public void ListenAsksAgainAfterAWrongPasswordAndStopsOnNo()
        {
            string AppDir = GenerateCertificate("Alice", "secret");

            // The input answers y to the first retry prompt and n to the second, so exactly two
            // prompts appear and listening never starts.
            string Output = CliProcess.Run(AppDir, "wrong\nwrong\ny\nwrong\nwrong\nn\n", "listen", "-i", "127.0.0.1", "-p", "4000");

            // Split yields one more part than there are matches, so Length - 1 counts the prompts;
            // one prompt gives 2 parts and a count of 1.
            Assert.Equal(2, Output.Split("Try again? [Y / n]").Length - 1);
            Assert.Contains("Something went wrong:", Output);
            Assert.DoesNotContain("Listening on", Output);
        }

        [Theory]
        [InlineData("-d", "1", "64", "1", "16", "x")]
        [InlineData("-t", "CAL-UNKNOWN")]
        public void GenerateCertificateRejectsWrongOptionsAndKeepsTheStore(params string[] Options)
        {
            // The store is read before the failing run so that its text can be compared
            // afterwards.
            string AppDir = GenerateCertificate("Alice", "secret");
            string Store = File.ReadAllText(Path.Combine(AppDir, "CertStorage.xml"));

            // Each option set is invalid, either an unknown Argon2 type x or an unknown algorithm.
            // The CLI must reject it and leave the existing store text unchanged.
            string Output = CliProcess.Run(AppDir, "secret\nsecret\n", new[] { "generate-certificate", "Alice" }.Concat(Options).ToArray());

            Assert.Contains("Invalid arguments. (", Output);
            Assert.Equal(Store, File.ReadAllText(Path.Combine(AppDir, "CertStorage.xml")));
        }

        [Fact]
        public void GenerateCertificateAsksAgainWhenThePasswordsDiffer()
        {
            string AppDir = CliProcess.NewAppDir();

            // one and two differ, so the CLI asks again. The second pair matches, and only then is
            // the store written.
            string Output = CliProcess.Run(AppDir, "one\ntwo\nsecret\nsecret\n", "generate-certificate", "Alice", "-d", "1", "64", "1", "16", "id");

            Assert.Contains("The provided passwords did not match. Please try again.", Output);
            Assert.True(File.Exists(Path.Combine(AppDir, "CertStorage.xml")));
        }
    }
}
