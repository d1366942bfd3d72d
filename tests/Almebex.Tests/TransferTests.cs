/*
 * Runs end-to-end transfers between two copies of the program on loopback. A Peers object starts a
 * listener with its own certificate directory, and each test then starts initiators and answers
 * their console prompts in the order the two sides print them. Helpers supply a free TCP port,
 * fresh temporary folders, repeatable random data and a small directory tree. AssertSameTree
 * compares trees by relative path and file bytes. The scenarios cover one listening session
 * receiving a file and then a folder, sending only a folder's contents, refusal, an untrusted
 * certificate, matching and differing passwords, resuming a partial file, and connecting where
 * nobody listens.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Almebex.Tests
{
    /// <summary>
    /// listen and initiate run as two programs in application directories of their own, as Program joins them.
    /// </summary>
    public class TransferTests
    {
        internal static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port. The probe is stopped right
            // after reading it, so the port can be handed to a program.
            var Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int Port = ((IPEndPoint) Probe.LocalEndpoint).Port;
            Probe.Stop();
            return Port;
        }

        internal static string NewFolder()
        {
            // A GUID without hyphens keeps each folder unique across tests and runs.
            string Dir = Path.Combine(Path.GetTempPath(), "almebex-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            return Dir;
        }

        internal static byte[] RandomBytes(int Count)
        {
            var Data = new byte[Count];
            // Seeding Random with Count makes the content depend only on its length, so the same
            // size gives the same bytes in every run.
            new Random(Count).NextBytes(Data);
            return Data;
        }

        internal sealed class Peers : IDisposable
        {
            public readonly CliProcess Listener;
            /// <summary>
            /// The port and the initiator's certificate directory are fixed when a Peers is
            /// created, and every initiator it starts reuses them.
            /// </summary>
            public readonly int Port = FreePort();
            private readonly string InitiatorDir = CertificateTests.GenerateCertificate("Alice", "alice");

            /// <param name="ParametersFile">A DiffieHellmannParameters.xml that both application directories get.</param>
            /// <param name="DiscoveryEndpoint">Where the listener's UPnP discovery goes, if not null.</param>
            public Peers(string ParametersFile = null, string DiscoveryEndpoint = null, params string[] ListenerOptions)
            {
                string ListenerDir = CertificateTests.GenerateCertificate("Bob", "bob");
                // A null ParametersFile leaves both directories without a
                // DiffieHellmannParameters.xml.
                if (ParametersFile != null)
                {
                    File.Copy(ParametersFile, Path.Combine(ListenerDir, "DiffieHellmannParameters.xml"));
                    File.Copy(ParametersFile, Path.Combine(InitiatorDir, "DiffieHellmannParameters.xml"));
                }
                Listener = new CliProcess("Almebex.Cli.dll", ListenerDir, DiscoveryEndpoint, new[] { "listen", "-i", "127.0.0.1", "-p", Port.ToString() }.Concat(ListenerOptions).ToArray());
                // Both startup input lines receive the same value that GenerateCertificate was
                // given for this directory.
                Listener.WriteLine("bob");
                Listener.WriteLine("bob");
                // Waiting for this line makes sure the listener is accepting connections before
                // any initiator is started.
                Listener.WaitFor("Listening on 127.0.0.1:" + Port + ". Press ESC to stop.");
            }

            public CliProcess Initiate(params string[] Arguments)
            {
                // Unlike the listener, this process is started with no program name or discovery
                // endpoint. The address and port form one argument separated by a space.
                var Initiator = new CliProcess(InitiatorDir, new[] { "initiate", "127.0.0.1 " + Port }.Concat(Arguments).ToArray());
                Initiator.WriteLine("alice");
                Initiator.WriteLine("alice");
                return Initiator;
            }

            /// <summary>
            /// Both sides trust each other: the listener is asked first; Connection counts the listener's connections.
            /// </summary>
            public void Trust(CliProcess Initiator, int Connection = 1)
            {
                // The listener's output also holds the prompts of every earlier connection, so
                // Connection selects the prompt that belongs to the current one.
                Listener.WaitFor("Do you wish to trust this certificate? [y / N]", Connection);
                Listener.WriteLine("y");
                Initiator.WaitFor("Do you wish to trust this certificate? [y / N]");
                Initiator.WriteLine("y");
            }

            public void Accept(string SaveDir, int Connection = 1)
            {
                // Accepting leads to a second prompt for the save path, which is answered with
                // SaveDir.
                Listener.WaitFor("Do you wish to accept the transfer? [Y / n]", Connection);
                Listener.WriteLine("Y");
                Listener.WaitFor("Specify the save path for the transfer", Connection);
                Listener.WriteLine(SaveDir);
            }

            public void Dispose() => Listener.Dispose();
        }

        private static void AssertSameTree(string Expected, string Actual)
        {
            // Entries are compared as sorted relative paths, so the root location and enumeration
            // order do not matter. Directories and empty files count as entries too.
            var ExpectedEntries = Directory.EnumerateFileSystemEntries(Expected, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(Expected, x)).OrderBy(x => x);
            var ActualEntries = Directory.EnumerateFileSystemEntries(Actual, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(Actual, x)).OrderBy(x => x);
            Assert.Equal(ExpectedEntries, ActualEntries);
            // Only files from Expected are compared by content. The equal entry lists above
            // already rule out extra files in Actual.
            foreach (string File in Directory.EnumerateFiles(Expected, "*", SearchOption.AllDirectories))
                Assert.Equal(System.IO.File.ReadAllBytes(File), System.IO.File.ReadAllBytes(Path.Combine(Actual, Path.GetRelativePath(Expected, File))));
        }

        private static string MakeTree()
        {
            string Root = Path.Combine(NewFolder(), "Tree");
            Directory.CreateDirectory(Path.Combine(Root, "Sub", "Deeper"));
            // 5 MiB plus 123 bytes is an odd size, so it is not a multiple of any power-of-two
            // block larger than one byte. It sits beside an empty file and a file two folders
            // deep.
            File.WriteAllBytes(Path.Combine(Root, "big.bin"), RandomBytes(5 * 1024 * 1024 + 123));
            File.WriteAllBytes(Path.Combine(Root, "empty.txt"), new byte[0]);
            File.WriteAllBytes(Path.Combine(Root, "Sub", "Deeper", "small.bin"), RandomBytes(3000));
            return Root;
        }

        [Fact]
        public void FileThenFolderAreTransferredWhileListeningContinues()
        {
            string File = Path.Combine(NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, RandomBytes(200_000));
            string Tree = MakeTree();
            string SaveDir = NewFolder();
            // using var disposes the Peers, and with it the listener process, when the test ends.
            using var Peers = new Peers();

            using (var Initiator = Peers.Initiate(File))
            {
                Peers.Trust(Initiator);
                // With no extra options, the initiator reports the same key exchange and cipher
                // that --recommended lists.
                Initiator.WaitFor("Used key exchange: EC-DHE on curve P-521, cipher: AES-256 CBC + HMAC-SHA256");
                Peers.Accept(SaveDir);
                Initiator.WaitFor("Transfer finished, elapsed time:");
                Initiator.WaitForExit();
            }
            // After a transfer the listener asks whether to keep listening. Answering y lets the
            // second initiator connect to the same process.
            Peers.Listener.WaitFor("Continue listening? [y / N]");
            Peers.Listener.WriteLine("y");

            // -n gives the transfer the name that the listener is later expected to print.
            using (var Initiator = Peers.Initiate("-n", "Named", Tree))
            {
                // The 2 selects the second connection's prompts in the listener's accumulated
                // output.
                Peers.Trust(Initiator, 2);
                Peers.Accept(SaveDir, 2);
                Initiator.WaitFor("Transfer finished, elapsed time:");
                Initiator.WaitForExit();
            }
            Peers.Listener.WaitFor("Continue listening? [y / N]", 2);
            // Answering n ends the listener, so its complete output can be checked once it exits.
            Peers.Listener.WriteLine("n");
            Peers.Listener.WaitForExit();

            Assert.Contains("Name in your certificate: Bob", Peers.Listener.Text);
            // 200,000 bytes is 195.3 KiB, which the listing shows as 195 KiB.
            Assert.Contains("└─── file.bin   [Size: 195 KiB]", Peers.Listener.Text);
            Assert.Contains("Transfer name: Named", Peers.Listener.Text);
            // Splitting on the phrase gives one more piece than there are occurrences, so
            // subtracting one counts the finished transfers, which must be two.
            Assert.Equal(2, Peers.Listener.Text.Split("Transfer finished, elapsed time:").Length - 1);
            Assert.Equal(System.IO.File.ReadAllBytes(File), System.IO.File.ReadAllBytes(Path.Combine(SaveDir, "file.bin")));
            // Sent without -r, the folder arrives as a Tree subfolder of SaveDir.
            AssertSameTree(Tree, Path.Combine(SaveDir, "Tree"));
        }

        [Fact]
        public void RootSendsTheFolderContentWithoutTheFolder()
        {
            string Tree = MakeTree();
            string SaveDir = NewFolder();
            using var Peers = new Peers();

            // With -r only the contents of Tree are sent, so SaveDir itself must match Tree.
            using (var Initiator = Peers.Initiate("-r", Tree))
            {
                Peers.Trust(Initiator);
                Peers.Accept(SaveDir);
                Initiator.WaitFor("Transfer finished, elapsed time:");
            }

            // The listener prints this prompt after the transfer, so the files are compared only
            // once it has been reached.
            Peers.Listener.WaitFor("Continue listening? [y / N]");
            AssertSameTree(Tree, SaveDir);
        }

        [Fact]
        public void RefusedTransferIsReportedToTheInitiator()
        {
            string File = Path.Combine(NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, RandomBytes(1000));
            using var Peers = new Peers();

            using var Initiator = Peers.Initiate(File);
            Peers.Trust(Initiator);
            Peers.Listener.WaitFor("Do you wish to accept the transfer? [Y / n]");
            // Lower-case n refuses the transfer, whose prompt defaults to Y.
            Peers.Listener.WriteLine("n");

            Initiator.WaitFor("The transfer was refused by the other side.");
            Initiator.WaitForExit();
            Peers.Listener.WaitFor("Transfer refused.");
            Peers.Listener.WaitFor("Continue listening? [y / N]");
        }

        [Fact]
        public void UntrustedCertificateAbortsBothSides()
        {
            string File = Path.Combine(NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, RandomBytes(1000));
            using var Peers = new Peers();

            using var Initiator = Peers.Initiate(File);
            Peers.Listener.WaitFor("Do you wish to trust this certificate? [y / N]");
            Peers.Listener.WriteLine("y");
            Initiator.WaitFor("Do you wish to trust this certificate? [y / N]");
            // The listener has already trusted the initiator, so the abort comes from the
            // initiator's refusal alone.
            Initiator.WriteLine("N");

            Initiator.WaitFor("Certificate was not trusted, connection aborted.");
            Initiator.WaitForExit();
            Peers.Listener.WaitFor("Continue listening? [y / N]");
            // Checking the listener's whole output shows the connection ended before the transfer
            // question.
            Assert.DoesNotContain("Do you wish to accept the transfer?", Peers.Listener.Text);
        }

        [Fact]
        public void PasswordTransferNeedsTheSamePasswordOnBothSides()
        {
            string File = Path.Combine(NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, RandomBytes(1000));
            string SaveDir = NewFolder();
            using var Peers = new Peers();

            // With -p, each side asks for a password after printing the key exchange line. The
            // test enters it twice on each side.
            using (var Initiator = Peers.Initiate("-p", File))
            {
                Peers.Trust(Initiator);
                Initiator.WaitFor("Used key exchange: EC-DHE on curve P-521 with password");
                Initiator.WriteLine("same");
                Initiator.WriteLine("same");
                Peers.Listener.WaitFor("Used key exchange: EC-DHE on curve P-521 with password");
                Peers.Listener.WriteLine("same");
                Peers.Listener.WriteLine("same");
                Peers.Accept(SaveDir);
                Initiator.WaitFor("Transfer finished, elapsed time:");
            }
            Peers.Listener.WaitFor("Continue listening? [y / N]");
            Peers.Listener.WriteLine("y");
            Assert.Equal(System.IO.File.ReadAllBytes(File), System.IO.File.ReadAllBytes(Path.Combine(SaveDir, "file.bin")));

            using (var Initiator = Peers.Initiate("-p", File))
            {
                Peers.Trust(Initiator, 2);
                Initiator.WaitFor("Used key exchange: EC-DHE on curve P-521 with password");
                // The initiator uses "one" and the listener "other". Because the passwords differ,
                // the initiator is expected to report a failed authentication and exit.
                Initiator.WriteLine("one");
                Initiator.WriteLine("one");
                Peers.Listener.WaitFor("Used key exchange: EC-DHE on curve P-521 with password", 2);
                Peers.Listener.WriteLine("other");
                Peers.Listener.WriteLine("other");
                Initiator.WaitForExit();
                Assert.Contains("A message failed to authenticate, connection was aborted.", Initiator.Text);
            }
            Peers.Listener.WaitFor("Continue listening? [y / N]", 2);
            // Only the first connection reached the accept question. The one with differing
            // passwords ended before it.
            Assert.Equal(1, Peers.Listener.Text.Split("Do you wish to accept the transfer?").Length - 1);
        }

        [Fact]
        public void ContinueResumesACutCopy()
        {
            byte[] Data = RandomBytes(300_000);
            string File = Path.Combine(NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, Data);
            string SaveDir = NewFolder();
            // The save folder already holds the first 100,000 bytes of the same data, like a copy
            // that was cut off.
            System.IO.File.WriteAllBytes(Path.Combine(SaveDir, "file.bin"), Data.Take(100_000).ToArray());
            using var Peers = new Peers();

            using var Initiator = Peers.Initiate(File);
            Peers.Trust(Initiator);
            Peers.Accept(SaveDir);
            Peers.Listener.WaitFor("Do you want to override, continue, or abort? [O / c / a]");
            // Choosing c continues from the existing bytes instead of overwriting them. The
            // finished file must then equal all 300,000 bytes.
            Peers.Listener.WriteLine("c");
            Initiator.WaitFor("Transfer finished, elapsed time:");
            Peers.Listener.WaitFor("Continue listening? [y / N]");

            Assert.Equal(Data, System.IO.File.ReadAllBytes(Path.Combine(SaveDir, "file.bin")));
        }

        [Fact]
        public void InitiateWhereNobodyListens()
        {
            string File = Path.Combine(NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, RandomBytes(10));
            string AppDir = CertificateTests.GenerateCertificate("Alice", "alice");

            // FreePort returns a port nothing is bound to, so the connection attempt fails. The
            // two input lines answer the initiator's startup prompts.
            string Output = CliProcess.Run(AppDir, "alice\nalice\n", "initiate", "127.0.0.1 " + FreePort(), File);

            Assert.Contains("Could not connect to the specified address.", Output);
        }
    }
}
