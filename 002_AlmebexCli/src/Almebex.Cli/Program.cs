/*
 * Entry point of the CLI. It dispatches on the first command-line argument, compared
 * case-insensitively, to help, the information commands, the initiator or listener, certificate
 * generation, Diffie-Hellman parameter generation, or the Argon2 benchmark. The application
 * directory is resolved once and passed to the settings classes and generators, and the library
 * assembly's version is read from there. Each command logs failures through CliLogger and prints a
 * short message in place of a stack trace.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Security.Utility;
using Almebex.Cli.Common;
using Almebex.Cli.Initiating;
using Almebex.Cli.Listening;
using Almebex.Cli.Utility;

namespace Almebex.Cli
{
    internal class Program
    {
        private static void Main(string[] Args)
        {
            // GetEntryAssembly can return null, and in that case the directory of this assembly is
            // used instead.
            string AppDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? typeof(Program).Assembly.Location)!;


            // Checked before the switch because the switch reads Args[0], which would throw on an
            // empty array.
            if (Args.Length == 0 || string.Equals(Args[0], "-h", StringComparison.OrdinalIgnoreCase) || string.Equals(Args[0], "--help", StringComparison.OrdinalIgnoreCase))
            {
                Help.DisplayHelp();
                return;
            }


            // Only the first argument is matched, lower-cased. The rest go whole to each command,
            // which is why letters like -r can mean something else after the mode word.
            switch (Args[0].ToLower())
            {
                case "--showpath":
                    ConsoleWriter.WriteLine("Working directory: " + Environment.CurrentDirectory);
                    ConsoleWriter.WriteLine("Application directory: " + AppDir);
                    break;

                case "-v":
                case "--version":
                    // The library version is read from the metadata of ProjectAlmebex.dll in the
                    // application directory via AssemblyName.GetAssemblyName.
                    ConsoleWriter.WriteLine("CLI version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                        + ", library version: " + System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(AppDir, "ProjectAlmebex.dll")).Version?.ToString());
                    break;

                case "-r":
                case "--recommended":
                    Settings.DisplayRecommendedFeatures();
                    break;

                case "-s":
                case "--supported":
                    Settings.DisplaySupportedFeatures();
                    break;

                case "i":
                case "-i":
                case "initiate":
                    InitiatorSettings ISettings;

                    try
                    {
                        ISettings = new InitiatorSettings(Args, AppDir);
                    }
                    catch (ArgumentException Exception)
                    {
                        CliLogger.Log("An exception happened during the parsing of arguments", Exception);
                        ConsoleWriter.WriteLine(Exception.Message);
                        ConsoleWriter.WriteLine();
                        return;
                    }
                    catch (Exception Exception)
                    {
                        CliLogger.Log("An exception happened during the parsing of arguments", Exception);
                        ConsoleWriter.WriteLine("Something went wrong: " + Exception.Message);
                        return;
                    }

                    // The using disposes the initiator whether Send returns or throws.
                    using (CliInitiator Initiator = new CliInitiator(ISettings))
                        Initiator.Send();

                    break;

                case "l":
                case "-l":
                case "listen":
                    ListenerSettings LSettings;
                    try
                    {
                        LSettings = new ListenerSettings(Args, AppDir);
                    }
                    catch (ArgumentException Exception)
                    {
                        CliLogger.Log("An exception happened during the parsing of arguments", Exception);
                        ConsoleWriter.WriteLine(Exception.Message);
                        ConsoleWriter.WriteLine();
                        return;
                    }
                    catch (Exception Exception)
                    {
                        CliLogger.Log("An exception happened during the parsing of arguments", Exception);
                        ConsoleWriter.WriteLine("Something went wrong: " + Exception.Message);
                        ConsoleWriter.WriteLine();
                        return;
                    }

                    // Failures while listening are caught too, after the using has disposed the
                    // listener.
                    try
                    {
                        using (CliListener Listener = new CliListener(LSettings))
                            Listener.Listen();

                    }
                    catch (Exception Exception)
                    {
                        CliLogger.Log("An exception happened during the operation of the listener", Exception);
                        ConsoleWriter.WriteLine("Something went wrong: " + Exception.Message);
                        ConsoleWriter.WriteLine();
                    }

                    break;

                case "generate-certificate":
                    try
                    {
                        // Every exception lands here, including failures from the password prompt
                        // or library errors wrapped in AggregateException by Wait. All are shown
                        // as "Invalid arguments." followed by the message.
                        KeyGenerator.GenerateCertificate(Args, AppDir);
                    }
                    catch (Exception Exception)
                    {
                        CliLogger.Log("An exception happened during the parsing of arguments", Exception);
                        ConsoleWriter.WriteLine("Invalid arguments. (" + Exception.Message + ")");
                        ConsoleWriter.WriteLine();
                    }

                    break;

                case "--generate-parameters":
                    try
                    {
                        // 4096 bits for the DHE 4096 exchanges, 512 for EX-TEST-DHE512; the certainty DhExchangeListener requires of them.
                        int Strength = Args.Length > 1 ? int.Parse(Args[1]) : 4096;
                        string ParametersPath = Path.Combine(AppDir, "DiffieHellmannParameters.xml");
                        ConsoleWriter.WriteLine("Generating Diffie-Hellmann parameters... This can take a while.");
                        // The certainty requirement depends on Strength being exactly 512:
                        // "--generate-parameters 512" uses the test requirement, while 4096 or any
                        // other value, such as 2048, uses the regular one. Save overwrites an
                        // existing file.
                        new XDocument(new DiffieHellmannKeyGenerator().GenerateDhParameter(Strength, Strength == 512 ? Constants.TestDiffieHellmannCertaintyRequirement : Constants.RegularDiffieHellmannCertaintyRequirement).GetXml()).Save(ParametersPath);
                        ConsoleWriter.WriteLine($"Parameters saved at \"{ParametersPath}\"");
                    }
                    catch (Exception Exception)
                    {
                        CliLogger.Log("An exception happened during the generation of parameters", Exception);
                        ConsoleWriter.WriteLine("Invalid arguments. (" + Exception.Message + ")");
                        ConsoleWriter.WriteLine();
                    }

                    break;

                case "benchmark-argon2":
                    try
                    {
                        // Receives the full Args; BenchmarkArgon2 skips the command word itself.
                        KeyGenerator.BenchmarkArgon2(Args);
                    }
                    catch (Exception Exception)
                    {
                        CliLogger.Log("An exception happened during the parsing of arguments", Exception);
                        ConsoleWriter.WriteLine("Invalid arguments. (" + Exception.Message + ")");
                        ConsoleWriter.WriteLine();
                    }

                    break;

                default:
                    // Written with Console directly rather than ConsoleWriter, followed by the
                    // full help text.
                    Console.WriteLine($"Invalid first argument ({Args[0]}).");
                    Help.DisplayHelp();
                    break;
            }
        }
    }
}
