/*
 * Holds the command-line usage text and prints it. GetHelp builds the lines anew on every call and
 * fills in some values from the library by string interpolation: the two certificate algorithm
 * names and the Argon2 default time cost, memory cost, parallelism and type. Those parts of the
 * text therefore follow the library and are not typed in. DisplayHelp writes the lines to standard
 * output; Program calls it when there is no argument, when the first argument is -h or --HELP, or
 * when the first argument is not recognized.
 */
using System.Collections.Generic;
using Almebex.Bcl.Protocol;
using FeatureFlags = Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.KeyDerivation.Argon2;

namespace Almebex.Cli
{
    /// <summary>
    /// Static and stateless: nothing is cached between calls, so each call to GetHelp allocates a
    /// fresh list.
    /// </summary>
    internal static class Help
    {
        /// <summary>
        /// Writes through System.Console directly, one WriteLine per entry, so each empty string in
        /// the list comes out as a blank line between sections.
        /// </summary>
        public static void DisplayHelp()
        {
            // No formatting is applied, so column alignment depends entirely on the spaces inside
            // each string.
            foreach (string Line in GetHelp())
                System.Console.WriteLine(Line);
        }

#pragma warning disable EPS05 // Return enumerable or array instead of list.
        public static IEnumerable<string> GetHelp()
#pragma warning restore EPS05 // Return enumerable or array instead of list.
        {
            // The same short letter can mean different things in different sections. -r is ROOT
            // for the initiator but RECOMMENDED as a first argument, and -p is PASSWORD for the
            // initiator but PORT for the listener. Program matches only the first argument and
            // passes the rest to the mode's settings class. The algorithm names come from the
            // enum's ToString, which is the exact, case-sensitive text KeyGenerator compares the
            // -t value against. The SaltStrength default of 128 is a literal here, as it is in
            // KeyGenerator's -a branch, and is not read from the library.
            return new List<string>()
            {
                "Usage as initiator: i <IP or URL address>[ <port>] [Arguments] <path>",
                "Start with i or INITIATE",
                "",
                "Arguments",
                " -l, --LIMIT        speed      Specifies the speed limit, in kilobits/s, for the transfer",
                " -n, --NAME         name       Specifies a name for the transfer",
                " -r, --ROOT         name       Sets the provided path to be the root directory",
                " -p, --PASSWORD                Sets up the transfer to require an additional password",
                " Example: -i \"127.0.0.1 4000\" -n asd -r -p C:\\Example.txt",
                "",
                "Usage as listener: l [Arguments]",
                "Start with l or LISTEN",
                "",
                "Arguments",
                " -i, --IP           address    Sets the IP of the server",
                " -p, --PORT         port       Sets the port of the server, default is 13313",
                " -l, --LIMIT        speed      Specifies the speed limit, in kilobits/s, for all transfers",
                " -u, --UPNP                    Enables UPNP",
                " -c  --CHECK-DH                Checks DH parameters, even if they are found locally too",
                " Example: -l -u",
                " Example: -l -i 127.0.0.1 -p 4000",
                "",
                "Common arguments for both the initiator and listener",
                " -w, --WHITELIST   features    Enables only the selected features, separated by ;",
                "                               A feature must be selected in every category",
                " -b, --BLACKLIST   features    Disables the selected features, separated by ;",
                "                               A feature must be selected in every category",
                " --VERBOSE                     Enables verbose mode, saving logging information to the application directory",
                " --CONSOLE-LOG                 Redirects the logging information to standard error, ",
                "                               instead of a file in the application directory",
                " --SAVE-STACKTRACE             Saves the stack-trace along with all logs",
                "",
                "",
                "Miscellaneous:",
                " -h, --HELP                    Displays this message",
                " -v, --VERSION                 Displays the version of the CLI and the library",
                " -r, --RECOMMENDED             Displays the recommended / default cryptograhic algorithms and features",
                " -s, --SUPPORTED               Displays the supported cryptographic algorithms and features",
                "     --SHOWPATH                Shows the path to the working directory and the application directory",
                "     --GENERATE-PARAMETERS [strength]  Generates DiffieHellmannParameters.xml in the application directory (4096 by default, 512 for EX-TEST-DHE512)",
                "",
                "",
                "GENERATE-CERTIFICATE <Name> [-e <Expiry year> <Expiry Month> <Expiry Day>] [-p] [-t] [-a] [-d <Parameters>]",
                "   Name: The name of the client in the certificate.",
                "   -e, --EXPIRY: The expiry date of the certificate. It is recommended to be at most 5 years",
                "                 from the point of generation. Default is one year from the point of generation.",
                "   -t, --TYPE: The type of the certificate's algorithm.",
                "       Currently supported (Default is ECDSA):",
                $"           RSA-PSS ({FeatureFlags.AsymmetricAuthenticationFlag.Rsa4096PssSha256})",
                $"           ECDSA ({FeatureFlags.AsymmetricAuthenticationFlag.EcDsaSha256P521})",
                "   -a, --AUTO: Automatically sets the parameters used. This will use the half of total available memory,",
                "               parallelism equal to the amount of CPU cores, and a time factor scaled with the above two.",
                "               If set, the -d argument is ignored.",
                "   -d, --DERIVE: Specifies the parameters for the password derivation fucntion (Argon2).",
                "       <TimeCost> <MemoryCost> <Parallelism> <SaltStrength> <Type>",
                $"           TimeCost: The amount of rounds for the algorithm. Linearly increases time.",
                $"               Default: {Argon2Deriver.DefaultTimeCost}",
                $"           MemoryCost: The amount of memory to use, in KiB. Linearly increases time.",
                $"               Default: {Argon2Deriver.DefaultMemoryCost}",
                $"           Parallelism: The amount of threads to use.",
                $"               Default: {Argon2Deriver.DefaultParallelism}",
                $"           SaltStrength: The amount of salt bytes to use.",
                "               Default: 128",
                $"           Type: The type of Argon2. i is resistant to side channel attacks, d against GPU attacks, id against both.",
                $"               Default: {Argon2Deriver.DefaultType}",
                "",
                "   Example: GENERATE-CERTIFICATE Test -e 2020 10 32 -t CAL-ECDSA-SHA256-P521 -d 5 40000 1 d",
                "",
                "",
                "BENCHMARK-ARGON2 <TimeCost> <MemoryCost> <Parallelism> <SaltStrength> <Type>",
                "   Benchmark the Argon2 algorithm. TimeCost is arbitrary, MemoryCost is in KiB,",
                "   Parallelism is the number of threads used, SaltStrength is the length of the salt used in bytes",
                "   Type is \"i\", \"d\", or \"id\"."
            };
        }
    }
}
