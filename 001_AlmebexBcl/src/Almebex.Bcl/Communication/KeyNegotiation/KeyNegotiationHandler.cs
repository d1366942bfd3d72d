/*
 * Chooses the key exchange algorithm and symmetric cipher for a connection. The constructor
 * rejects local algorithm lists that ValidateCombination deems inconsistent. On the initiating
 * side, InitiateKeyNegotiationAsync sends every supported algorithm as bytes and maps the byte
 * answer back to local flags. On the listening side, ListenForKeyNegotiationAsync receives the
 * offer and picks the first match in this side's own list order. It then checks that the cipher
 * and key exchange fit together, and either sends the choice or sends a refusal and throws. Both
 * paths return a KeyNegotiationResult holding the chosen pair.
 */
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    /// Handles the choice of key exchange algorithm and symmetric cipher.
    /// </summary>
    public class KeyNegotiationHandler
    {
        /// <summary>
        /// Supported key exchange algorithms of this side.
        /// </summary>
        protected IEnumerable<KeyExchangeFlag> SupportedExchanges { get; }

        /// <summary>
        /// Supported symmetric cryptographic algorithms of this side.
        /// </summary>
        protected IEnumerable<CipherFlag> SupportedCiphers { get; }

        /// <summary>
        /// Array factory for packet transfer.
        /// </summary>
        protected IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// Event for indicating that a connection has been established.
        /// </summary>
        public event EventHandler OnSuccessfullyConnected;

        /// <summary>
        /// Creates new key negotiation handler.
        /// </summary>
        /// <param name="SupportedExchanges">Supported key exchange algorithms of this side.</param>
        /// <param name="SupportedCiphers">Supported symmetric cryptographic algorithms of this side.</param>
        /// <param name="ArrayFactory">Array factory for packet transfer.</param>
        public KeyNegotiationHandler(IEnumerable<KeyExchangeFlag> SupportedExchanges, IEnumerable<CipherFlag> SupportedCiphers, IArrayFactory ArrayFactory)
        {
            // The sequences are stored as given, not copied, so a lazily built sequence is
            // evaluated again on every later use.
            this.SupportedExchanges = SupportedExchanges ?? throw new ArgumentNullException(nameof(SupportedExchanges));
            this.SupportedCiphers = SupportedCiphers ?? throw new ArgumentNullException(nameof(SupportedCiphers));
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));

            // Validation runs after the null checks so that an empty or inconsistent list fails at
            // construction and not during a negotiation.
            if(!ValidateCombination(this.SupportedExchanges, this.SupportedCiphers)) throw new ArgumentException("The provided combination was invalid.");
        }

        /// <summary>
        /// Verifies the validity of a combination of key exchange and symmetric cipher.
        /// </summary>
        /// <param name="SupportedExchanges">Supported key exchange algorithms of this side.</param>
        /// <param name="SupportedCiphers">Supported symmetric cryptographic algorithms of this side.</param>
        /// <returns>True if combination is valid, otherwise false.</returns>
        public static bool ValidateCombination(IEnumerable<KeyExchangeFlag> SupportedExchanges, IEnumerable<CipherFlag> SupportedCiphers)
        {
            // Null lists throw, while empty lists return false below, so callers can tell a
            // missing argument apart from a bad combination.
            if (SupportedExchanges == null) throw new ArgumentNullException(nameof(SupportedExchanges));
            if (SupportedCiphers == null) throw new ArgumentNullException(nameof(SupportedCiphers));

            // a category is left without any algorithm
            if (!SupportedExchanges.Any() || !SupportedCiphers.Any()) return false;

            // no encryption is offered but only key exchange algorithms are specified
            if (SupportedCiphers.Any(x => x == CipherFlag.None))
            {
                // For example, ciphers {None} with exchanges {X} returns false here, because no
                // listed exchange could pair with the cipher None.
                if (SupportedExchanges.All(x => x != KeyExchangeFlag.None)) return false;
            }

            // a cipher was specified but no key exchange
            if (SupportedCiphers.Any(x => x != CipherFlag.None))
            {
                // For example, ciphers {None, C} with exchanges {None} returns false, because
                // cipher C would have no real key exchange.
                if (SupportedExchanges.All(x => x == KeyExchangeFlag.None)) return false;
            }

            // For example, ciphers {None, C} with exchanges {None, X} passes both checks, since
            // each cipher kind has a matching exchange kind.
            return true;
        }

        /// <summary>
        /// Negotiates keys and symmetric cipher from this side.
        /// </summary>
        /// <param name="Context">Communication context with processor and timeouts.</param>
        /// <returns>Negotiation result.</returns>
        public virtual async Task<IKeyNegotiationResult> InitiateKeyNegotiationAsync(ICommunicationContext Context)
        {
            // The enabled check avoids enumerating both lists when information logging is off.
            if(Logger.IsInformationLoggingEnabled) LogStartOfNegotiation();

            var Initiator = new KeyNegotiationInitiator(Context, ArrayFactory);

            // The offer lists every local algorithm as bytes, so the listening side makes the
            // choice.
            await Initiator.SendOfferAsync(SupportedExchanges.Select(x => x.GetBytes()), SupportedCiphers.Select(x => x.GetBytes())).ConfigureAwait(false);
            var Result = await Initiator.ReceiveResponseAsync().ConfigureAwait(false);

            // Single throws if the answered bytes match no supported flag or match more than one,
            // so an answer outside this side's offer fails here.
            var ChoosenExchange = SupportedExchanges.Single(x => x.GetBytes().SequenceEqual(Result.KeyExchange));
            var ChoosenCipher = SupportedCiphers.Single(x => x.GetBytes().SequenceEqual(Result.Cipher));

            // Guarding the call means the interpolated message is only built when information
            // logging is enabled.
            if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, $"Key negotiation finished, selected exchange: {ChoosenExchange.Name}, cipher: {ChoosenCipher.Name}.", "InitiateKeyNegotiationAsync");

            return new KeyNegotiationResult(ChoosenExchange, ChoosenCipher);
        }

        /// <summary>
        /// Negotiates keys and symmetric cipher from the other side.
        /// </summary>
        /// <param name="Context">Communication context with processor and timeouts.</param>
        /// <returns>Negotiation result.</returns>
        public virtual async Task<IKeyNegotiationResult> ListenForKeyNegotiationAsync(ICommunicationContext Context)
        {
            (IEnumerable<byte[]> Exchanges, IEnumerable<byte[]> Ciphers) Offered;

            // Logging happens before any packet is received, so the local lists appear in the log
            // even if receiving fails.
            if (Logger.IsInformationLoggingEnabled) LogStartOfNegotiation();

            var Listener = new KeyNegotiationListener(Context, ArrayFactory);

            try
            {
                // Offered holds the other side's exchanges and ciphers as raw byte arrays, in the
                // order they were received.
                Offered = await Listener.ReceiveOfferAsync().ConfigureAwait(false);

                // Handlers are invoked synchronously, only after an offer has arrived and before
                // any algorithm check.
                OnSuccessfullyConnected?.Invoke(this, EventArgs.Empty);
            }
            
            catch (AggregateException AgExceptionInstance) when
            (AgExceptionInstance.Flatten().InnerException is Utility.CommunicationException)
            {
                // A communication failure wrapped in an AggregateException is rethrown as the same
                // certificate exception as the unwrapped case below, so callers see one exception
                // type either way.
                var NewException = new Handshake.UntrustedCertificateException("The communication was closed, this probably means the other side did not trust the certificate.", AgExceptionInstance.Flatten());

                Logger.Log(this, LogLevel.Error, NewException.Message, "ListenForKeyNegotiationAsync");

                throw NewException;
            }

            catch (Utility.CommunicationException ExceptionInstance)
            {
                var NewException = new Handshake.UntrustedCertificateException("The communication was closed, this probably means the other side did not trust the certificate.", ExceptionInstance);
                Logger.Log(this, LogLevel.Error, NewException.Message, "ListenForKeyNegotiationAsync");

                throw NewException;
            }

            // The listener refuses unless at least one offered exchange and at least one offered
            // cipher match local flags by byte sequence.
            if (!Offered.Exchanges.Any(x => SupportedExchanges.Select(y => y.GetBytes()).Any(z => z.SequenceEqual(x))) || !Offered.Ciphers.Any(x => SupportedCiphers.Select(y => y.GetBytes()).Any(z => z.SequenceEqual(x))))
            {
                Logger.Log(this, LogLevel.Error, "Cryptographic algorithm types received during negotiation were not supported.", "ListenForKeyNegotiationAsync");

                // The refusal is sent before throwing so that the initiating side learns the
                // outcome instead of waiting for a response.
                await Listener.SendRefusalAsync().ConfigureAwait(false);
                throw new KeyNegotiationRefusedException("Cryptographic algorithm types received during negotiation were not supported.");
            }

            // The check above guarantees a match, so First cannot throw. Preference follows the
            // local list order: with local ciphers C1, C2 and an offer of C2, C1, C1 is chosen.
            var ChoosenCipher = SupportedCiphers.First(x => Offered.Ciphers.Any(y => y.SequenceEqual(x.GetBytes())));

            KeyExchangeFlag ChoosenKeyExchange;

            // Choosing the cipher first decides which key exchange is allowed: cipher None needs
            // exchange None, and any other cipher needs an exchange other than None.
            if (ChoosenCipher == CipherFlag.None)
            {
                ChoosenKeyExchange = KeyExchangeFlag.None;

                // A None cipher is accepted only if the offer also contains the None exchange.
                if (!Offered.Exchanges.Any(x => x.SequenceEqual(KeyExchangeFlag.None.GetBytes())))
                {
                    var ExceptionInstance = new ProtocolException("No cipher was choosen, but no key exchange was not offered.");

                    Logger.Log(this, LogLevel.Error, ExceptionInstance.Message, "ListenForKeyNegotiationAsync");

                    throw ExceptionInstance;
                }
            }

            else
            {
                // With a real cipher, an offer whose exchanges are all None leaves nothing to
                // derive a key with, which is a protocol error and not a refusal.
                if (Offered.Exchanges.All(x => x.SequenceEqual(KeyExchangeFlag.None.GetBytes())))
                {
                    var ExceptionInstance = new ProtocolException("A cipher was choosen, but only no key exchange was offered.");

                    Logger.Log(this, LogLevel.Error, ExceptionInstance.Message, "ListenForKeyNegotiationAsync");

                    throw ExceptionInstance;
                }

                // This picks the first local exchange other than None that appears in the offer.
                // It yields null when the only common exchange is None.
                ChoosenKeyExchange = SupportedExchanges.FirstOrDefault(x => Offered.Exchanges.Any(y => y.SequenceEqual(x.GetBytes()) && x != KeyExchangeFlag.None));

                if (ChoosenKeyExchange == null)
                {
                    Logger.Log(this, LogLevel.Error, "Cryptographic algorithm types received during negotiation were not supported.", "ListenForKeyNegotiationAsync");

                    // As on the first refusal path, the refusal is sent before the exception so
                    // the other side is informed.
                    await Listener.SendRefusalAsync().ConfigureAwait(false);
                    throw new KeyNegotiationRefusedException("Cryptographic algorithm types received during negotiation were not supported.");
                }
            }

            // The response carries the byte forms, which the initiating side maps back to flags in
            // InitiateKeyNegotiationAsync.
            await Listener.SendResponseAsync(ChoosenKeyExchange.GetBytes(), ChoosenCipher.GetBytes()).ConfigureAwait(false);

            if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, $"Key negotiation finished, selected exchange: {ChoosenKeyExchange.Name}, cipher: {ChoosenCipher.Name}.", "ListenForKeyNegotiationAsync");

            return new KeyNegotiationResult(ChoosenKeyExchange, ChoosenCipher);
        }

        /// <summary>
        /// Logging about negotiation start on information level.
        /// </summary>
        protected virtual void LogStartOfNegotiation()
        {
            // Writes a header line, then one line per algorithm name indented by four spaces, for
            // the exchanges first and then the ciphers.
            Logger.Log(this, LogLevel.Information, "Starting key negotiation, supported key exchanges of this side: ", nameof(LogStartOfNegotiation));

            var Border = "    ";
            foreach (var Item in SupportedExchanges) Logger.Log(this, LogLevel.Information, Border + Item.Name, nameof(LogStartOfNegotiation));

            Logger.Log(this, LogLevel.Information, "Supported ciphers of this side: ", nameof(LogStartOfNegotiation));
            foreach (var Item in SupportedCiphers) Logger.Log(this, LogLevel.Information, Border + Item.Name, nameof(LogStartOfNegotiation));
        }
    }
}
