/*
 * Implements the GENERATE-CERTIFICATE and BENCHMARK-ARGON2 commands. GenerateCertificate reads a
 * name and options from the raw argument array and settles the Argon2 parameters for the
 * password-protected storage: library defaults, explicit -d values, or values derived from the
 * machine with -a. It then asks for a password through CliPasswordProvider, generates the
 * certificate and saves it as the own certificate in CertStorage.xml. BenchmarkArgon2 times one
 * Argon2 derivation with parameters from the command line. Both rely on ParseArgon2Arguments,
 * which turns exactly five strings into typed Argon2 settings, and both block on the library's
 * async methods with Wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Almebex.Bcl.HighLevel.Utility;
using Almebex.Bcl.Protocol;
using FeatureFlags = Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.KeyDerivation.Argon2;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Cli.Utility;

namespace Almebex.Cli
{
    public static class KeyGenerator
    {
        /// <summary>
        /// Expects the whole command line: Arguments[0] is the command word, since Program passes
        /// Args unchanged, Arguments[1] is the certificate name, and options start at index 2.
        /// Returns the initialized container and the certificate; Program discards both, so the
        /// saved file is the visible result.
        /// </summary>
        public static (XmlStorageContainer Container, ICertificate Certificate) GenerateCertificate(string[] Arguments, string SaveDirectory)
        {
            if (Arguments == null)
                throw new ArgumentNullException(nameof(Arguments));

            if (SaveDirectory == null)
                throw new ArgumentNullException(nameof(SaveDirectory));

            if (Arguments.Length < 2)
                throw new ArgumentException("Too few arguments.");

            // The file name is fixed, so every run targets the same CertStorage.xml in
            // SaveDirectory and replaces a previous one.
            string Path = System.IO.Path.Combine(SaveDirectory, "CertStorage.xml");

            if (!Directory.Exists(SaveDirectory))
                Directory.CreateDirectory(SaveDirectory);


            string Name = Arguments[1];

            // Assign parameters to default values
            DateTime DefaultExpiry = DateTime.Now.AddYears(1);
            (uint Year, byte Month, byte Day) = (Convert.ToUInt32(DefaultExpiry.Year), (byte)DefaultExpiry.Month, (byte)DefaultExpiry.Day);
            // Stays empty unless -d is given, and its count later picks between library default
            // parameters and parsed ones. Repeating -d appends five more values, and
            // ParseArgon2Arguments then rejects the list because it requires exactly five.
            List<string> DerivationParamsList = new List<string>();
            FeatureFlags.AsymmetricAuthenticationFlag Cert = FeatureFlags.AsymmetricAuthenticationFlag.EcDsaSha256P521;
            bool Auto = false;


            // Parse parameters
            for (int i = 2; i < Arguments.Length; i++)
            {
                // Each option advances i past the values it consumes, and running past the end
                // raises IndexOutOfRangeException, which is reported as too few arguments. Any
                // other failure, such as a non-numeric year or an unknown option from the default
                // branch, becomes an ArgumentException carrying the original message. The specific
                // catch must stay first to keep the two messages apart.
                try
                {
                    switch (Arguments[i].ToLower())
                    {
                        case "-e":
                        case "--expiry":
                            // Values are only parsed here, not checked as a date. Month 13 or day
                            // 31 in February passes this loop and fails later, when the DateTime
                            // is built after the password has already been entered.
                            Year = uint.Parse(Arguments[++i]);
                            Month = byte.Parse(Arguments[++i]);
                            Day = byte.Parse(Arguments[++i]);
                            break;

                        case "-t":
                        case "--type":
                            i++;

                            // The value must equal the enum member name exactly, including case;
                            // anything else throws and is wrapped by the catch below.
                            if (Arguments[i] == FeatureFlags.AsymmetricAuthenticationFlag.Rsa4096PssSha256.ToString())
                                Cert = FeatureFlags.AsymmetricAuthenticationFlag.Rsa4096PssSha256;
                            else if (Arguments[i] == FeatureFlags.AsymmetricAuthenticationFlag.EcDsaSha256P521.ToString())
                                Cert = FeatureFlags.AsymmetricAuthenticationFlag.EcDsaSha256P521;
                            else
                                throw new Exception("Not supported certificate algorithm: " + Arguments[i]);

                            break;

                        case "-d":
                        case "--derive":
                            DerivationParamsList.Add(Arguments[++i]);
                            DerivationParamsList.Add(Arguments[++i]);
                            DerivationParamsList.Add(Arguments[++i]);
                            DerivationParamsList.Add(Arguments[++i]);
                            DerivationParamsList.Add(Arguments[++i]);
                            break;

                        case "-a":
                        case "--auto":
                            Auto = true;
                            break;

                        default:
                            throw new Exception(Arguments[i]);


                    }
                }
                catch (IndexOutOfRangeException)
                {
                    throw new ArgumentException("Not enough arguments.");
                }
                catch (Exception Exception)
                {
                    throw new ArgumentException("Could not parse argument: " + Exception.Message, Exception);
                }
            }


            // Applied after the loop, so -a overrides -d wherever the two appear. Example: with 16
            // GiB available, half is 8,388,608 KiB, which is capped to 2,097,152. If the memory is
            // four times the default and the machine has twice the default parallelism, the time
            // cost is default × 1/4 × 2, half the default. That value is truncated and raised to
            // at least 1.
            if (Auto)
            {
                // Half of the available memory (within Argon2Parameters' limit), one lane per core, and the time cost scaled so that the work stays near the default's.
                uint AutoMemoryCost = (uint)Math.Min(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2 / 1024, 2_097_152);
                uint AutoParallelism = (uint)Environment.ProcessorCount;
                uint AutoTimeCost = Math.Max(1, (uint)(Argon2Deriver.DefaultTimeCost * ((double)Argon2Deriver.DefaultMemoryCost / AutoMemoryCost) * ((double)AutoParallelism / Argon2Deriver.DefaultParallelism)));
                DerivationParamsList = new List<string> { AutoTimeCost.ToString(), AutoMemoryCost.ToString(), AutoParallelism.ToString(), "128", Argon2Deriver.DefaultType.ToString() };
            }

            Console.WriteLine("Generating certificate... This can take a while.");


            // Create certificate
            XmlStorageContainer Container;
            ICertificate Certificate;

            // Both branches then run the same steps in the same order: initialize the container
            // (CliPasswordProvider asks for the password twice), generate the certificate, delete
            // any existing file, add the certificate as the own one, and save. Wait blocks on each
            // task, so library failures surface wrapped in AggregateException.
            if (DerivationParamsList.Count == 0)
            {
                Container = XmlStorageContainer.CreateWithArgon2(Argon2Parameters.GetDefault(), Path);
                Container.InitializeAsync(new CliPasswordProvider(), CancellationToken.None).Wait();

                Certificate = new AlmebexCertificateFactory().Generate(Name, new DateTime((int)Year, Month, Day), FeatureFlags.CertificateFlag.Almebex, Cert);

                // Delete save file if it already exists, now that the arguments are all parsed
                if (File.Exists(Path))
                    File.Delete(Path);

                CertificateStorageManager Manager = new CertificateStorageManager(new AlmebexCertificateFactory(), Container, null);

                Manager.AddOwn(Certificate);
                Manager.SaveAsync().Wait();


                ConsoleWriter.WriteLine($"Certificate saved at \"{Path}\"");
            }
            else
            {
                (uint TimeCost, uint MemoryCost, uint Parallelism, int SaltStrength, Argon2Type Type) AParams = ParseArgon2Arguments(DerivationParamsList);

                // A new random salt of SaltStrength bytes is drawn from CryptoRandom on each run.
                Container = XmlStorageContainer.CreateWithArgon2(new Argon2Parameters(
                    AParams.TimeCost,
                    AParams.MemoryCost,
                    AParams.Parallelism,
                    AParams.Type,
                    new CryptoRandom().GetBytes(AParams.SaltStrength)),
                    Path);

                Container.InitializeAsync(new CliPasswordProvider(), CancellationToken.None).Wait();

                Certificate = new AlmebexCertificateFactory().Generate(Name, new DateTime((int)Year, Month, Day), FeatureFlags.CertificateFlag.Almebex, Cert);

                // Delete save file if it already exists, now that the arguments are all parsed
                if (File.Exists(Path))
                    File.Delete(Path);

                CertificateStorageManager Manager = new CertificateStorageManager(new AlmebexCertificateFactory(), Container, null);

                Manager.AddOwn(Certificate);
                Manager.SaveAsync().Wait();


                ConsoleWriter.WriteLine($"Certificate saved at \"{Path}\"");
            }


            return (Container, Certificate);
        }

        /// <summary>
        /// Expects the command word first, then exactly the five Argon2 values; Skip(1) drops the
        /// command word before parsing.
        /// </summary>
        public static void BenchmarkArgon2(string[] Arguments)
        {
            if (Arguments == null)
                throw new ArgumentNullException(nameof(Arguments));


            (uint TimeCost, uint MemoryCost, uint Parallelism, int SaltStrength, Argon2Type Type) = ParseArgon2Arguments(Arguments.Skip(1).ToArray());

            Stopwatch Stopwatch = new Stopwatch();
            Argon2Deriver Argon2 = new Argon2Deriver(new Argon2Parameters(
                TimeCost,
                MemoryCost,
                Parallelism,
                Type,
                new CryptoRandom().GetBytes(SaltStrength)));

            Console.WriteLine("Starting Argon2 benchmark...");

            // Only the single Derive call is timed; building the parameters and drawing the salt
            // happen before the stopwatch starts. ElapsedMilliseconds truncates, so very fast runs
            // can show 0 ms.
            Stopwatch.Start();
            Argon2.Derive(EndianSafeBitConverter.GetBytes("password"), 48);
            Stopwatch.Stop();

            Console.WriteLine($"Finished, elapsed: {Stopwatch.ElapsedMilliseconds} ms, TimeCost: {TimeCost}, MemoryCost: {MemoryCost} KiB, Parallelism: {Parallelism}, SaltStrength: {SaltStrength} bytes, Type: {Type}");
        }

        /// <summary>
        /// Takes exactly five strings, in the order TimeCost, MemoryCost, Parallelism,
        /// SaltStrength, Type. It throws ArgumentException naming the first value that fails.
        /// Accepts both the List from GenerateCertificate and the array from BenchmarkArgon2, since
        /// arrays implement IReadOnlyList.
        /// </summary>
        private static (uint TimeCost, uint MemoryCost, uint Parallelism, int SaltStrength, Argon2Type Type) ParseArgon2Arguments(IReadOnlyList<string> Arguments)
        {
            if (Arguments.Count != 5)
                throw new ArgumentException("Invalid amount of arguments.");

            uint TimeCost;
            // uint.TryParse rejects negative and non-numeric text; zero is not rejected here.
            if (!uint.TryParse(Arguments[0], out TimeCost))
                throw new ArgumentException($"Could not parse TimeCost parameter for Argon2 ({Arguments[0]}).");

            uint MemoryCost;
            if (!uint.TryParse(Arguments[1], out MemoryCost))
                throw new ArgumentException($"Could not parse MemoryCost parameter for Argon2 ({Arguments[1]}).");

            uint Parallelism;
            if (!uint.TryParse(Arguments[2], out Parallelism))
                throw new ArgumentException($"Could not parse Parallelism parameter for Argon2 ({Arguments[2]}).");

            int SaltStrength;
            // SaltStrength is an int, so a negative number parses and needs the explicit check;
            // zero is allowed.
            if (!int.TryParse(Arguments[3], out SaltStrength))
                throw new ArgumentException($"Could not parse SaltStrength parameter for Argon2 ({Arguments[3]}).");
            else if (SaltStrength < 0)
                throw new ArgumentException($"Could not parse SaltStrength parameter for Argon2 ({Arguments[3]}).");

            Argon2Type Type;
            switch (Arguments[4].ToLower())
            {
                case "i":
                    Type = Argon2Type.i;
                    break;

                case "d":
                    Type = Argon2Type.d;
                    break;

                case "id":
                    Type = Argon2Type.id;
                    break;

                default:
                    throw new ArgumentException($"Could not parse Type parameter for Argon2 ({Arguments[4]}).");

            }

            return (TimeCost, MemoryCost, Parallelism, SaltStrength, Type);
        }
    }
}
