/*
 * Builds the command-line client's connection settings from an argument array. It loads optional
 * Diffie-Hellmann parameters from the base path, starts from the recommended key exchanges and
 * ciphers and the supported features, and lets whitelist or blacklist options rebuild those lists.
 * It also turns on logging when asked. Which key exchanges are offered depends on the loaded
 * parameters and, when filtering is on, on whether a transfer password is needed. The constructor
 * then opens the certificate store at the settings path through the password provider and a shared
 * cancellation source, so creating a Settings reads files and can block on that initialisation.
 */
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.HighLevel.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;
using Almebex.Cli.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Almebex.Cli.Common
{
    /// <summary>
    /// Instances are only created through ParseSettings or a derived class, because the constructor
    /// is protected.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Prints each recommended key exchange and cipher as its flag text followed by its name in
        /// parentheses, without filtering by parameters or password.
        /// </summary>
        public static void DisplayRecommendedFeatures()
        {
            ConsoleWriter.WriteLine("Recommended key exchange methods: " + CommonMethods.AssembleListFromCollection(KeyExchangeHandler.RecommendedKeyExchanges, x => x.ToString() + " (" + x.Name + ")"));
            ConsoleWriter.WriteLine("Recommended ciphers: " + CommonMethods.AssembleListFromCollection(new CipherFactory(new NonPooledArrayFactory()).GetAllRecommended(), x => x.ToString() + " (" + x.Name + ")"));
        }

        /// <summary>
        /// Like DisplayRecommendedFeatures, but lists every supported exchange and cipher and adds
        /// the optional features.
        /// </summary>
        public static void DisplaySupportedFeatures()
        {
            ConsoleWriter.WriteLine("Supported key exchange methods: " + CommonMethods.AssembleListFromCollection(KeyExchangeHandler.SupportedKeyExchanges, x => x.ToString() + " (" + x.Name + ")"));
            ConsoleWriter.WriteLine("Supported ciphers: " + CommonMethods.AssembleListFromCollection(new CipherFactory(new NonPooledArrayFactory()).GetAllSupported(), x => x.ToString() + " (" + x.Name + ")"));
            ConsoleWriter.WriteLine("Supported features: " + CommonMethods.AssembleListFromCollection(FeatureNegotiationHandler.SupportedFeatures, x => x.ToString() + " (" + x.Name + ")"));
        }

        /// <summary>
        /// The loop starts at index 1, so Arguments[0] is never read as an option. Options not
        /// listed below fall to the default case and are ignored. Each whitelist or blacklist
        /// option clears and rebuilds all three lists, so only the last one given takes effect.
        /// </summary>
        public static Settings ParseSettings(string[] Arguments, string BasePath, bool DoFilterBasedOnPassword, bool IsTransferPasswordNeeded)
        {
            if(Arguments.Length == 0)
            {
                throw new ArgumentException("There must be arguments.", nameof(Arguments));
            }

            // Null when the file does not exist, and then only exchanges that need no parameters
            // are offered; a file that fails to parse aborts parsing with an exception.
            IDiffieHellmannParameters Parameters = TryLoadParameter(Path.Combine(BasePath, "DiffieHellmannParameters.xml"));

            // Both limits stay at -1 unless a limit option is given.
            int SendSpeedLimit = -1;
            int ReceiveSpeedLimit = -1;

            bool VerboseLogging = false;
            bool ConsoleLogging = false;

            bool StackTrace = false;

            // The final true selects the recommended exchanges as the starting set.
            List<KeyExchangeFlag> Exchanges = GatherPossibleExchanges(Parameters, DoFilterBasedOnPassword, IsTransferPasswordNeeded, true);
            List<CipherFlag> Ciphers = new CipherFactory(new NonPooledArrayFactory()).GetAllRecommended().ToList();
            List<OptionalProcessingFlag> Features = FeatureNegotiationHandler.SupportedFeatures;

            for (int i = 1; i < Arguments.Length; i++)
            {
                // Lower-casing makes option matching case-insensitive, so "-W" works like "-w".
                switch (Arguments[i].ToLower())
                {
                    case "--whitelist":
                    case "-w":
                        // The pre-increment consumes the value so the loop does not read it as an
                        // option. If the option is the last argument, the conditional throws
                        // instead.
                        WhitelistFeatures((i + 1 < Arguments.Length) ? Arguments[++i] : throw new ArgumentException("The whitelist option needs a list of algorithms and features."), Exchanges, Ciphers, Features, DoFilterBasedOnPassword, IsTransferPasswordNeeded);
                        break;
                    case "--blacklist":
                    case "-b":
                        // Unlike the whitelist, a missing value does not throw; an empty string is
                        // passed and the lists are still rebuilt.
                        BlacklistFeatures((i + 1 < Arguments.Length) ? Arguments[++i] : String.Empty, Parameters, Exchanges, Ciphers, Features, DoFilterBasedOnPassword, IsTransferPasswordNeeded);
                        break;

                    case "--verbose":
                        VerboseLogging = true;
                        break;
                    case "--console-log":
                        ConsoleLogging = true;
                        break;
                    case "--save-stacktrace":
                        StackTrace = true;
                        break;

                    case "--limit":
                    case "-l":
                        // Int32.Parse throws on non-numeric text. The value is scaled by 125 and
                        // applied to both directions, e.g. "--limit 8" sets both limits to 1000.
                        SendSpeedLimit = ReceiveSpeedLimit = Int32.Parse(Arguments[++i]) * 125;
                        break;

                    default:
                        break;
                }
            }

            // Logging is set up only with --verbose; --console-log and --save-stacktrace change
            // nothing on their own.
            if (VerboseLogging)
            {
                // The first argument is the negation of the console flag, so it is false when
                // --console-log was given.
                CliLogger.Initialise(!ConsoleLogging, BasePath);
                if (StackTrace)
                {
                    Logger.EnableStackTraceLogging();
                }
                else
                {
                    Logger.DisableStackTraceLogging();
                }
                Logger.EnableInformationLogging();
                // The CLI logger is registered as a callback after information logging is enabled.
                Logger.AddCallback(CliLogger.Log);
            }

            // Buffer, task and parallelism values are fixed here. The certificate store path is
            // always under the base path.
            return new Settings(
                BufferSize: 5,
                MaxMessagesPerTask: 1,
                Parallelism: 0,
                SendTimeout: Constants.RecommendedSendTimeout,
                ReceiveTimeout: Constants.RecommendedReceiveTimeout,
                EndingTimeout: Constants.RecommendedEndingTimeout,
                SendSpeedLimit: SendSpeedLimit,
                ReceiveSpeedLimit: ReceiveSpeedLimit,
                Parameters,
                Exchanges,
                Ciphers,
                Features,
                CertificateStoragePath: Path.Combine(BasePath, "CertStorage.xml"),
                Provider: new CliPasswordProvider());
        }

        /// <summary>
        /// Replaces all three lists with only the semicolon-separated names whose flag text matches
        /// exactly (case-sensitive). Exchanges are chosen from all supported ones, filtered by
        /// password need when requested but not by the loaded parameters. Ciphers come from the
        /// recommended set and features from the supported set. Unknown names are skipped silently.
        /// A name matching in several categories is added to each, and a repeated name is added
        /// again.
        /// </summary>
        private static void WhitelistFeatures(string Argument, List<KeyExchangeFlag> Exchanges, List<CipherFlag> Ciphers, List<OptionalProcessingFlag> Features, bool DoFilterBasedOnPassword, bool IsTransferPasswordNeeded)
        {
            Exchanges.Clear();
            Ciphers.Clear();
            Features.Clear();

            List<KeyExchangeFlag> OtherExchanges = KeyExchangeHandler.SupportedKeyExchanges;
            if (DoFilterBasedOnPassword)
            {
                OtherExchanges = OtherExchanges.Where(x => x.IsPasswordNeeded == IsTransferPasswordNeeded).ToList();
            }
            IEnumerable<CipherFlag> OtherCiphers = new CipherFactory(new NonPooledArrayFactory()).GetAllRecommended();
            List<OptionalProcessingFlag> OtherFeatures = FeatureNegotiationHandler.SupportedFeatures;

            foreach (string arg in Argument.Split(';'))
            {
                KeyExchangeFlag Exchange = OtherExchanges.FirstOrDefault(x => x.ToString() == arg);
                CipherFlag Cipher = OtherCiphers.FirstOrDefault(x => x.ToString() == arg);
                OptionalProcessingFlag Feature = OtherFeatures.FirstOrDefault(x => x.ToString() == arg);

                if (Exchange != null)
                {
                    Exchanges.Add(Exchange);
                }
                if (Cipher != null)
                {
                    Ciphers.Add(Cipher);
                }
                if (Feature != null)
                {
                    Features.Add(Feature);
                }
            }

            // Only exchanges and ciphers are validated, so an empty feature list is accepted.
            if (!KeyNegotiationHandler.ValidateCombination(Exchanges, Ciphers))
            {
                throw new ArgumentException("The provided combination of cryptographic algorithms were not valid." + Environment.NewLine + "Make sure at least one algorithm is selected in every category, and that if encrpytion or authentication is needed, a key exchange is also needed.");
            }
        }
        /// <summary>
        /// Rebuilds the lists from all supported exchanges usable with the loaded parameters, the
        /// recommended ciphers and the supported features. It then removes the first match for each
        /// semicolon-separated name. A repeated name removes nothing more, because its entry is
        /// already gone.
        /// </summary>
        private static void BlacklistFeatures(string Argument, IKeyExchangeParameters Parameter, List<KeyExchangeFlag> Exchanges, List<CipherFlag> Ciphers, List<OptionalProcessingFlag> Features, bool DoFilterBasedOnPassword, bool IsTransferPasswordNeeded)
        {
            Exchanges.Clear();
            Ciphers.Clear();
            Features.Clear();

            Exchanges.AddRange(GatherPossibleExchanges(Parameter, DoFilterBasedOnPassword, IsTransferPasswordNeeded, false));
            Ciphers.AddRange(new CipherFactory(new NonPooledArrayFactory()).GetAllRecommended());
            Features.AddRange(FeatureNegotiationHandler.SupportedFeatures);

            foreach (string arg in Argument.Split(';'))
            {
                KeyExchangeFlag Exchange = Exchanges.FirstOrDefault(x => x.ToString() == arg);
                CipherFlag Cipher = Ciphers.FirstOrDefault(x => x.ToString() == arg);
                OptionalProcessingFlag Feature = Features.FirstOrDefault(x => x.ToString() == arg);

                if (Exchange != null)
                {
                    Exchanges.Remove(Exchange);
                }
                if (Cipher != null)
                {
                    Ciphers.Remove(Cipher);
                }
                if (Feature != null)
                {
                    Features.Remove(Feature);
                }
            }

            // Validation runs after removal, so blacklisting every cipher, for example, fails
            // here.
            if (!KeyNegotiationHandler.ValidateCombination(Exchanges, Ciphers))
            {
                throw new ArgumentException("The provided combination of cryptographic algorithms were not valid." + Environment.NewLine + "Make sure at least one algorithm is selected in every category, and that if encrpytion or authentication is needed, a key exchange is also needed.");
            }
        }

        /// <summary>
        /// Returns null only when the file is absent. Any failure while reading or parsing is
        /// logged and rethrown with the path and a hint, so a damaged file stops startup instead of
        /// being ignored.
        /// </summary>
        private static IDiffieHellmannParameters TryLoadParameter(string ParametersPath)
        {
            try
            {
                return File.Exists(ParametersPath)
                    ? new DiffieHellmannParameters(XDocument.Load(ParametersPath).Root)
                    : null;
            }
            catch (Exception ex)
            {
                CliLogger.Log("An exception happened during the loading of the DH parameterse", ex);
                throw new Exception("Parameters could not be parsed from \"" + ParametersPath + "\"." + Environment.NewLine + "You can generate a new one with the --GENERATE-PARAMETERS option.", ex);
            }
        }

        /// <summary>
        /// Joins the exchanges the loaded parameters are valid for with those that need no
        /// parameters, then removes duplicates. For example, from a source of A (needs parameters,
        /// valid) and B (needs none), the result is A and B when parameters are loaded and only B
        /// without them. The password filter then keeps only the entries whose IsPasswordNeeded
        /// equals IsTransferPasswordNeeded.
        /// </summary>
        private static List<KeyExchangeFlag> GatherPossibleExchanges(IKeyExchangeParameters Parameter, bool DoFilterBasedOnPassword, bool IsTransferPasswordNeeded, bool UseRecommended)
        {
            List<KeyExchangeFlag> Source = UseRecommended ? KeyExchangeHandler.RecommendedKeyExchanges : KeyExchangeHandler.SupportedKeyExchanges;

            List<KeyExchangeFlag> Exchanges = new List<KeyExchangeFlag>();

            if (Parameter != null)
            {
                Exchanges.AddRange(Source.Where(x => KeyExchangeHandler.IsParametersValidForExchange(Parameter, x)));
            }

            Exchanges.AddRange(Source.Where(x => !KeyExchangeHandler.DoesNeedParameters(x)));
            Exchanges = Exchanges.Distinct().ToList();

            if (DoFilterBasedOnPassword)
            {
                Exchanges = Exchanges.Where(x => x.IsPasswordNeeded == IsTransferPasswordNeeded).ToList();
            }

            return Exchanges;
        }

        public int BufferSize { get; }
        public int MaxMessagesPerTask { get; }
        public int Parallelism { get; }

        public CertificateStorageManager Manager { get; }
        /// <summary>
        /// This is the only settable property, so callers can swap the key exchange parameters
        /// after construction.
        /// </summary>
        public IKeyExchangeParameters Parameters { get; set; }

        public int SendTimeout { get; }
        public int ReceiveTimeout { get; }

        public int EndingTimeout { get; }

        /// <summary>
        /// -1 when no limit option was parsed; otherwise set by the limit option in ParseSettings.
        /// </summary>
        public int SendSpeedLimit { get; }
        public int ReceiveSpeedLimit { get; }

        public IEnumerable<KeyExchangeFlag> Exchanges { get; }
        public IEnumerable<CipherFlag> Ciphers { get; }
        public IEnumerable<OptionalProcessingFlag> Features { get; }

        public string CertificateStoragePath { get; }

        /// <summary>
        /// Created in the constructor. Its token goes to both the store initialisation and the
        /// CertTruster, so cancelling it affects both.
        /// </summary>
        public CancellationTokenSource Cancel { get; }
        protected IPasswordProvider Provider { get; }

        /// <summary>
        /// Every reference argument except Parameters is rejected when null.
        /// </summary>
        protected Settings(int BufferSize, int MaxMessagesPerTask, int Parallelism, int SendTimeout, int ReceiveTimeout, int EndingTimeout, int SendSpeedLimit, int ReceiveSpeedLimit, IKeyExchangeParameters Parameters, IEnumerable<KeyExchangeFlag> Exchanges, IEnumerable<CipherFlag> Ciphers, IEnumerable<OptionalProcessingFlag> Features, string CertificateStoragePath, IPasswordProvider Provider)
        {
            this.BufferSize = BufferSize;
            this.MaxMessagesPerTask = MaxMessagesPerTask;
            this.Parallelism = Parallelism;
            this.SendTimeout = SendTimeout;
            this.ReceiveTimeout = ReceiveTimeout;
            this.EndingTimeout = EndingTimeout;
            this.SendSpeedLimit = SendSpeedLimit;
            this.ReceiveSpeedLimit = ReceiveSpeedLimit;
            this.Parameters = Parameters;
            this.Exchanges = Exchanges ?? throw new ArgumentNullException(nameof(Exchanges));
            this.Ciphers = Ciphers ?? throw new ArgumentNullException(nameof(Ciphers));
            this.Features = Features ?? throw new ArgumentNullException(nameof(Features));
            this.CertificateStoragePath = CertificateStoragePath ?? throw new ArgumentNullException(nameof(CertificateStoragePath));
            this.Provider = Provider ?? throw new ArgumentNullException(nameof(Provider));

            // The source must exist before the next steps, because its token is passed to the
            // store initialisation and the truster.
            this.Cancel = new CancellationTokenSource();
            // The container is loaded from the path argument, which the null check above has
            // already validated.
            XmlStorageContainer Container = XmlStorageContainer.Load(CertificateStoragePath);
            // Wait blocks the constructor until InitializeAsync completes. A failure comes out as
            // an AggregateException from Wait, inside the TryRepeatedly call.
            CliPasswordProvider.TryRepeatedly(() => Container.InitializeAsync(Provider, Cancel.Token).Wait());
            // The manager is built last, over the container initialised above.
            Manager = new CertificateStorageManager(new AlmebexCertificateFactory(), Container, new CertTruster(Cancel.Token));
        }
    }
}
