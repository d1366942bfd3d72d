using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    ///     Key negotiation for a a communications establishing.
    ///     This class can not be instantiated by itself. It's methods are designed to be used
    ///     with <see cref="Communication" />
    /// </summary>
    public class KeyNegotiationListener : AbstractKeyNegotiator
    {
        /// <summary>
        ///     Creates a new <see cref="KeyNegotiationListener" />.
        /// </summary>
        /// <param name="Context">Underlying communication context.</param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        public KeyNegotiationListener (ICommunicationContext Context, IArrayFactory ArrayFactory) : base (Context, ArrayFactory) { }

        /// <summary>
        ///     Receives the key negotiation offer.
        /// </summary>
        /// <returns>The offered parameters for key negotiation.</returns>
        /// <exception cref="Exception">
        /// The exception that was thrown while receiving will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task<(IEnumerable<byte[]> KeyExchanges, IEnumerable<byte[]> Ciphers)> ReceiveOfferAsync ()
        {
            try
            {
                var Packets = await Context.Processor.GetFullPacketAsync (Context.ReceiveTimeout).ConfigureAwait (false);

                // The parsed offer may list any number of key exchanges and ciphers, including
                // duplicates. No choice is made here.
                var (KeyExchanges, Ciphers) = new KeyNegotiationPacket (ArrayFactory).ParseOffer (Packets);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "Key negotiation offer received.");

                // The offer is materialized and kept, because SendResponseAsync checks its choice
                // against these lists.
                OfferedKeyExchanges = KeyExchanges.ToList ();
                OfferedCiphers = Ciphers.ToList ();

                return (KeyExchanges, Ciphers);
            }
            catch (Exception e)
            {
                var DispatchInfo = GatherExceptions (e);

                Logger.Log (this, LogLevel.Error, "An error occured during the key negotiation stage.", DispatchInfo.SourceException);

                DispatchInfo.Throw ();
                throw;
            }
        }

        /// <summary>
        ///     Sends the key negotiation response.
        /// </summary>
        /// <param name="KeyExchange">Choosen key exchange.</param>
        /// <param name="Cipher">Choosen cipher.</param>
        /// <returns>Selected key exchange and cipher.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="KeyExchange" /> or <paramref name="Cipher" /> was null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Key exchange or cipher is not part of the offer or offer has not been called yet.
        /// </exception>
        /// <exception cref="Exception">
        /// The exception that was thrown while sending will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task<RawKeyNegotiationResult> SendResponseAsync (byte[] KeyExchange, byte[] Cipher)
        {
            // Argument checks run outside the try. Invalid input is thrown directly, without
            // notifying the processor's sub-systems or logging.
            if (KeyExchange == null)
                throw new ArgumentNullException (nameof (KeyExchange));

            if (Cipher == null)
                throw new ArgumentNullException (nameof (Cipher));

            // This needs ReceiveOfferAsync to have run first. The choice must match an offered
            // identifier byte for byte, so the initiator's own check on the response will accept
            // it.
            if (!OfferedKeyExchanges.Any (x => x.SequenceEqual (KeyExchange)))
                throw new ArgumentException ("The key exchange in the response was not offered originally. The connection was terminated.");

            if (!OfferedCiphers.Any (x => x.SequenceEqual (Cipher)))
                throw new ArgumentException ("The cipher in the response was not offered originally. The connection was terminated.");

            try
            {
                // Nothing is sent until both choices have passed validation, so an invalid choice
                // never reaches the peer.
                await Context.Processor.AddItemAsync (new KeyNegotiationPacket (ArrayFactory).CreateResponse (KeyExchange, Cipher, Context.OwnStructure)).ConfigureAwait (false);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "Key negotiation response sent.");

                return new RawKeyNegotiationResult (KeyExchange, Cipher);
            }
            catch (Exception e)
            {
                var DispatchInfo = GatherExceptions (e);

                Logger.Log (this, LogLevel.Error, "An error occured during the key negotiation stage.", DispatchInfo.SourceException);

                DispatchInfo.Throw ();
                throw;
            }
        }

        /// <summary>
        ///     Sends a refusal as response.
        /// </summary>
        /// <exception cref="Exception">
        /// The exception that was thrown while sending will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task SendRefusalAsync ()
        {
            try
            {
                // The initiator reads this refusal as empty key exchange and cipher identifiers.
                await Context.Processor.AddItemAsync (new KeyNegotiationPacket (ArrayFactory).CreateRefusal (Context.OwnStructure)).ConfigureAwait (false);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "Key negotiation refused.");

                // After the refusal, outgoing communication is closed. The peer's side is then
                // awaited for at most EndingTimeout, so both directions end cleanly.
                await Context.Processor.CompleteOutgoingCommunicationAsync ().ConfigureAwait (false);

                await Context.Processor.WaitForIncomingCommunicationCompletitionAsync (Context.EndingTimeout).ConfigureAwait (false);
            }
            catch (Exception e)
            {
                var DispatchInfo = GatherExceptions (e);

                Logger.Log (this, LogLevel.Error, "An error occured during the key negotiation stage.", DispatchInfo.SourceException);

                DispatchInfo.Throw ();
                throw;
            }
        }
    }
}
