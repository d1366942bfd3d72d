/*
 * Runs the command-line program as a separate process in a fresh application directory and checks
 * what it prints. The cases are help, an invalid first argument, the path and version options, the
 * recommended and supported lists, and a path that does not exist. One test instead swaps
 * Console.In for an empty reader to check ConsoleReader.IsInputAvailable directly. It restores the
 * original reader afterwards.
 */
using System;
using System.IO;
using Almebex.Cli.Utility;
using Xunit;

namespace Almebex.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelpIsPrintedWithoutArguments()
        {
            // The null argument supplies no standard input text. With no command-line arguments,
            // the program prints its usage for both the initiator and listener roles.
            string Output = CliProcess.Run(CliProcess.NewAppDir(), null);

            Assert.Contains("Usage as initiator: i <IP or URL address>[ <port>] [Arguments] <path>", Output);
            Assert.Contains("BENCHMARK-ARGON2", Output);
        }

        [Fact]
        public void InputAtItsEndIsNotAvailable()
        {
            TextReader In = Console.In;
            // An empty StringReader is already at the end of its input, so no input can be
            // available.
            Console.SetIn(new StringReader(""));
            try
            {
                Assert.False(ConsoleReader.IsInputAvailable());
            }
            finally
            {
                // Console.In is process-wide. Restoring it in finally keeps a failed assertion
                // from leaving the empty reader in place for other tests.
                Console.SetIn(In);
            }
        }

        [Fact]
        public void UnknownFirstArgumentPrintsItAndTheHelp()
        {
            string Output = CliProcess.Run(CliProcess.NewAppDir(), null, "bogus");

            Assert.Contains("Invalid first argument (bogus).", Output);
            Assert.Contains("Usage as listener: l [Arguments]", Output);
        }

        [Fact]
        public void ShowPathPrintsBothDirectories()
        {
            string AppDir = CliProcess.NewAppDir();

            string Output = CliProcess.Run(AppDir, null, "--showpath");

            // Both directories are expected to be AppDir, the directory the process was run in.
            Assert.Contains("Working directory: " + AppDir, Output);
            Assert.Contains("Application directory: " + AppDir, Output);
        }

        [Fact]
        public void VersionPrintsCliAndLibraryVersions()
        {
            string Output = CliProcess.Run(CliProcess.NewAppDir(), null, "--version");

            // Each version must have four dot-separated numeric parts.
            Assert.Matches(@"CLI version: \d+\.\d+\.\d+\.\d+, library version: \d+\.\d+\.\d+\.\d+", Output);
        }

        [Fact]
        public void RecommendedAndSupportedListTheirCodes()
        {
            string AppDir = CliProcess.NewAppDir();

            string Recommended = CliProcess.Run(AppDir, null, "--recommended");
            // -s is the short form used here for the supported list. Both runs share one
            // application directory.
            string Supported = CliProcess.Run(AppDir, null, "-s");

            Assert.Contains("Recommended key exchange methods: EX-ECDHEP521 (EC-DHE on curve P-521)", Recommended);
            Assert.Contains("Recommended ciphers: CPH-AES256CBC-HMACSHA256", Recommended);
            Assert.Contains("EX-TEST-DHE512 (DHE 512)", Supported);
            Assert.Contains("CPH-NO (No cipher)", Supported);
            Assert.Contains("Supported features:", Supported);
        }

        [Fact]
        public void InitiateWithAPathThatDoesNotExistPrintsItsMessage()
        {
            string AppDir = CliProcess.NewAppDir();
            string Missing = Path.Combine(AppDir, "missing.txt");

            // The address and port travel as one argument separated by a space, and -n gives a
            // transfer name. The run must stop at the check on the missing path.
            string Output = CliProcess.Run(AppDir, null, "-i", "127.0.0.1 4000", "-n", "Name", Missing);

            Assert.Contains("The path \"" + Missing + "\" does not exist.", Output);
        }
    }
}
