using System.IO;
using Xunit;

namespace Almebex.Tests
{
    public class DiffieHellmannTests
    {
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
            using var Peers = new TransferTests.Peers(GenerateParameters(), null, "-c", "-w", Dhe512, "--verbose", "--console-log");

            using (var Initiator = Peers.Initiate("-w", Dhe512, File))
            {
                Peers.Trust(Initiator);
                Initiator.WaitFor("Used key exchange: DHE 512, cipher: AES-256 CBC + HMAC-SHA256");
                Peers.Accept(SaveDir);
                Initiator.WaitFor("Transfer finished, elapsed time:");
            }

            Peers.Listener.WaitFor("Continue listening? [y / N]");
            Assert.Contains("Used key exchange: DHE 512", Peers.Listener.Text);
            Assert.Contains("Checking the other side's parameters.", Peers.Listener.Text);
            Assert.Equal(System.IO.File.ReadAllBytes(File), System.IO.File.ReadAllBytes(Path.Combine(SaveDir, "file.bin")));
        }

        [Fact]
        public void DamagedParametersFileIsReported()
        {
            string AppDir = CliProcess.NewAppDir();
            File.WriteAllText(Path.Combine(AppDir, "DiffieHellmannParameters.xml"), "<DiffieHellmannParameters><P>");

            string Output = CliProcess.Run(AppDir, null, "listen", "-i", "127.0.0.1");

            Assert.Contains("Parameters could not be parsed from \"" + Path.Combine(AppDir, "DiffieHellmannParameters.xml") + "\".", Output);
        }

        [Fact]
        public void WhitelistWithoutKeyExchangeIsRefused()
        {
            string AppDir = CertificateTests.GenerateCertificate("Alice", "alice");

            string Output = CliProcess.Run(AppDir, "alice\nalice\n", "listen", "-i", "127.0.0.1", "-w", "CPH-AES256CBC-HMACSHA256");

            Assert.Contains("The provided combination of cryptographic algorithms were not valid.", Output);
        }
    }
}
