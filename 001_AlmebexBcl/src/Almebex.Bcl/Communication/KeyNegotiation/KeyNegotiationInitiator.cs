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
    ///     Key negotiation for a a communications initiaion.
    ///     This class can not be instantiated by itself. It's methods are designed to be used
    ///     with <see cref="Communication" />
    /// </summary>
    public class KeyNegotiationInitiator : AbstractKeyNegotiator
    {
        /// <summary>
        ///     Creates a new <see cref="KeyNegotiationInitiator" />.
        /// </summary>
        /// <param name="Context">Underlying communication context.</param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        public KeyNegotiationInitiator (ICommunicationContext Context, IArrayFactory ArrayFactory) : base (Context, ArrayFactory) { }

        /// <summary>
        ///     Sends the key negotiation offer.
        /// </summary>
        /// <param name="KeyExchanges">Offered key exchanges</param>
        /// <param name="Ciphers">Offered ciphers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="KeyExchanges"/> or <paramref name="Ciphers"/> is null.</exception>
        /// <exception cref="Exception">
        /// The exception that was thrown while sending will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task SendOfferAsync (IEnumerable<byte[]> KeyExchanges, IEnumerable<byte[]> Ciphers)
        {
            try
            {
                // The offers are copied into lists. ReceiveResponseAsync then checks against this
                // snapshot even if the caller's sequences change or are lazily evaluated. The null
                // checks run inside the try, so they are also logged and reported through
                // GatherExceptions.
                OfferedKeyExchanges = new List<byte[]> (KeyExchanges ?? throw new ArgumentNullException (nameof (KeyExchanges)));
                OfferedCiphers = new List<byte[]> (Ciphers ?? throw new ArgumentNullException (nameof (Ciphers)));

                await Context.Processor.AddItemAsync (new KeyNegotiationPacket (ArrayFactory).CreateOffer (OfferedKeyExchanges, OfferedCiphers, Context.OwnStructure)).ConfigureAwait (false);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "Key negotiation offer sent.");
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
        ///     Receives the key negotiation response.
        /// </summary>
        /// <exception cref="KeyNegotiationRefusedException">The listening side has refused the key negotiation.</exception>
        /// <exception cref="ProtocolException">Key negotiation response parsing failed.</exception>
        /// <exception cref="Exception">
        /// The exception that was thrown while sending will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task<RawKeyNegotiationResult> ReceiveResponseAsync ()
        {
            try
            {
                var Packet = new KeyNegotiationPacket (ArrayFactory);

                // The response is awaited for at most Context.ReceiveTimeout.
                var Packets = await Context.Processor.GetFullPacketAsync (Context.ReceiveTimeout).ConfigureAwait (false);

                var (ChoosenKeyExchange, ChoosenCipher) = Packet.ParseResponse (Packets);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "Key negotiation response received.");

                // An empty identifier in either position means the listener refused. Outgoing
                // traffic is completed, and the peer's side is given EndingTimeout to finish,
                // before the refusal is raised.
                if ((ChoosenCipher.Length == 0) || (ChoosenKeyExchange.Length == 0))
                {
                    await Context.Processor.CompleteOutgoingCommunicationAsync ().ConfigureAwait (false);

                    await Context.Processor.WaitForIncomingCommunicationCompletitionAsync (Context.EndingTimeout).ConfigureAwait (false);

                    throw new KeyNegotiationRefusedException ("The listening side refused the key negotiation.");
                }

                // This needs SendOfferAsync to have run on this instance first. Identifiers are
                // compared byte by byte, so only an exact match of an offered entry is accepted.
                if (!OfferedKeyExchanges.Any (x => x.SequenceEqual (ChoosenKeyExchange)))
                    throw new ProtocolException ("The key exchange in the response was not offered originally. The connection was terminated.");

                if (!OfferedCiphers.Any (x => x.SequenceEqual (ChoosenCipher)))
                    throw new ProtocolException ("The cipher in the response was not offered originally. The connection was terminated.");

                return new RawKeyNegotiationResult (ChoosenKeyExchange, ChoosenCipher);
            }
            catch (Exception e) when (!(e is KeyNegotiationRefusedException || e is ProtocolException))
            {
                var DispatchInfo = GatherExceptions (e);

                Logger.Log (this, LogLevel.Error, "An error occured during the key negotiation stage.", DispatchInfo.SourceException);

                DispatchInfo.Throw ();
                throw;
            }
        }
    }
}
