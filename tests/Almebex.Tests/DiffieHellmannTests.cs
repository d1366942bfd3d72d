/*
 * Tests the finite-field DHE option end to end between two CLI peers. It also checks that
 * negotiation is refused when EX-NO is the only exchange both sides share. Further cases check
 * that EcKeyUtilities accepts a P-256 point whose x is above the group order, and how the CLI
 * reports a damaged parameters file and bad whitelists. The DHE test first runs
 * --generate-parameters to write a 512-bit DiffieHellmannParameters.xml and passes that path to
 * TransferTests.Peers.
 */
using System.IO;
using System.Linq;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Xunit;

namespace Almebex.Tests
{
    public class DiffieHellmannTests
    {
        /// <summary>
        /// This is a whitelist with one exchange and one cipher suite, separated by a semicolon;
        /// both peers are given the same one.
        /// </summary>
        private const string Dhe512 = "EX-TEST-DHE512;CPH-AES256CBC-HMACSHA256";

        private static string GenerateParameters()
        {
            string AppDir = CliProcess.NewAppDir();
            string Output = CliProcess.Run(AppDir, null, "--generate-parameters", "512");
            string ParametersFile = Path.Combine(AppDir, "DiffieHellmannParameters.xml");
            Assert.Contains("Parameters saved at \"" + ParametersFile + "\"", Output);
            return ParametersFile;
        }

        [Fact]
        public void Dhe512TransfersWithGeneratedParametersAndTheListenerChecksThem()
        {
            string File = Path.Combine(TransferTests.NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, TransferTests.RandomBytes(50_000));
            string SaveDir = TransferTests.NewFolder();
            // --verbose and --console-log make the listener print the timestamped log lines that
            // are matched below.
            using var Peers = new TransferTests.Peers(GenerateParameters(), null, "-c", "-w", Dhe512, "--verbose", "--console-log");

            // The initiator is disposed, which kills it if it is still running, before the
            // listener's output is checked.
            using (var Initiator = Peers.Initiate("-w", Dhe512, File))
            {
                // The listener must trust the initiator's certificate first. The chosen exchange
                // is printed before the listener accepts the transfer into SaveDir.
                Peers.Trust(Initiator);
                Initiator.WaitFor("Used key exchange: DHE 512, cipher: AES-256 CBC + HMAC-SHA256");
                Peers.Accept(SaveDir);
                Initiator.WaitFor("Transfer finished, elapsed time:");
            }

            Peers.Listener.WaitFor("Continue listening? [y / N]");
            Assert.Contains("Used key exchange: DHE 512", Peers.Listener.Text);
            Assert.Contains("Checking the other side's parameters.", Peers.Listener.Text);
            Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3}: Information - ", Peers.Listener.Text);
            Assert.Equal(System.IO.File.ReadAllBytes(File), System.IO.File.ReadAllBytes(Path.Combine(SaveDir, "file.bin")));
        }

        [Fact]
        public void ExchangeSharedOnlyAsNoExchangeIsRefused()
        {
            string File = Path.Combine(TransferTests.NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, TransferTests.RandomBytes(1000));
            // The listener allows EX-NO and ECDHE P-521, and the initiator allows TEST-DHE512 and
            // EX-NO. The only exchange in both lists is EX-NO, and agreeing on no exchange must be
            // refused.
            using var Peers = new TransferTests.Peers(null, null, "-w", "EX-NO;EX-ECDHEP521;CPH-AES256CBC-HMACSHA256");

            using var Initiator = Peers.Initiate("-w", "EX-TEST-DHE512;EX-NO;CPH-AES256CBC-HMACSHA256", File);
            Peers.Trust(Initiator);

            Initiator.WaitFor("Key negotiation was refused by the other side.");
            Peers.Listener.WaitFor("Continue listening? [y / N]");
        }

        [Fact]
        public void EcPublicKeyWithACoordinateAboveTheGroupOrderIsValid()
        {
            ECCurve Curve = NistNamedCurves.GetByName("P-256").Curve;
            // The search starts at p - 1 and walks down until x³ + ax + b has a square root modulo
            // p, that is, until x lies on the curve; Sqrt gives null otherwise.
            BigInteger X = Curve.Field.Characteristic.Subtract(BigInteger.One);
            ECFieldElement Y;
            while ((Y = Curve.FromBigInteger(X).Square().Add(Curve.A).Multiply(Curve.FromBigInteger(X)).Add(Curve.B).Sqrt()) == null)
                X = X.Subtract(BigInteger.One);
            var Utilities = new EcKeyUtilities();

            // For P-256 the field prime p exceeds the group order n, so such an x near p lies
            // above n.
            Assert.True(X.CompareTo(Curve.Order) > 0);
            // Coordinates are field elements below p, so a point with n < x < p is still a valid
            // key, and ValidateForDh must accept it.
            Assert.True(Utilities.ValidateForDh(new EcKey(EndianSafeBitConverter.BcBigIntegerToBytes(X), EndianSafeBitConverter.BcBigIntegerToBytes(Y.ToBigInteger()), null, "P-256", Utilities.GetIdForNistStrength(256))));
        }

        [Fact]
        public void DamagedParametersFileIsReported()
        {
            string AppDir = CliProcess.NewAppDir();
            // The XML ends after an opening tag, so parsing fails. listen must then report the
            // file's path.
            File.WriteAllText(Path.Combine(AppDir, "DiffieHellmannParameters.xml"), "<DiffieHellmannParameters><P>");

            string Output = CliProcess.Run(AppDir, null, "listen", "-i", "127.0.0.1");

            Assert.Contains("Parameters could not be parsed from \"" + Path.Combine(AppDir, "DiffieHellmannParameters.xml") + "\".", Output);
        }

        [Theory]
        [InlineData("The provided combination of cryptographic algorithms were not valid.", "-w", "CPH-AES256CBC-HMACSHA256")]
        [InlineData("The provided combination of cryptographic algorithms were not valid.", "-w", "EX-ECDHEP521")]
        [InlineData("The whitelist option needs a list of algorithms and features.", "-w")]
        public void WrongWhitelistIsRefused(string Message, params string[] Whitelist)
        {
            string AppDir = CertificateTests.GenerateCertificate("Alice", "alice");

            string Output = CliProcess.Run(AppDir, "alice\nalice\n", new[] { "listen", "-i", "127.0.0.1" }.Concat(Whitelist).ToArray());

            Assert.Contains(Message, Output);
        }
    }
}
