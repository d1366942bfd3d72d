using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.KeyExchange
{
    /// <summary>
    ///     Implements the DH or EC-DH key exchange.
    ///     This class can not be instantiated by itself. It's methods are designed to be used
    ///     with <see cref="Communication" />
    /// </summary>
    public class DhExchangeInitiator : AbstractDhExchanger
    {
        /// <summary>
        ///     Gets ap supported exchange types.
        /// </summary>
        public static List<KeyExchangeFlag> SupportedExchangeTypes => new List<KeyExchangeFlag> { KeyExchangeFlag.DhE512, KeyExchangeFlag.DhE4096, KeyExchangeFlag.DhE4096Pw, KeyExchangeFlag.EcDhEP521, KeyExchangeFlag.EcDhEP521Pw };

        /// <summary>
        ///     Returns DH parameters used by the exchanger.
        /// </summary>
        protected virtual IDiffieHellmannParameters DhParameters { get; }

        /// <summary>
        ///     Creates a new <see cref="DhExchangeInitiator" />.
        /// </summary>
        /// <param name="Context">The underlying communication context.</param>
        /// <param name="Flag">Type of key exchange.</param>
        /// <param name="DhParameters">DH parameters needed.</param>
        /// <param name="OwnSalt">>Own random salt bytes used to derive the key.</param>
        /// <param name="DhType">Key exchange method name. (DH or EC-DH)</param>
        /// <param name="Cipher">Cipher method name.</param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        public DhExchangeInitiator (ICommunicationContext Context, KeyExchangeFlag Flag, IDiffieHellmannParameters DhParameters, byte[] OwnSalt, byte[] DhType, byte[] Cipher, IArrayFactory ArrayFactory) : base (Context, OwnSalt, DhType, Cipher, Flag.IsPasswordNeeded, ArrayFactory)
        {
            // Only the three finite-field flags are accepted here. The EC-DH flags must use the
            // other constructor, which takes no DH parameters, so every other flag ends in
            // NotSupportedException.
            if (Flag == KeyExchangeFlag.DhE512 || Flag == KeyExchangeFlag.DhE4096 || Flag == KeyExchangeFlag.DhE4096Pw)
            {
                // The parameters are stored, and checked for null, only on this path. A null
                // DhParameters later marks an EC-DH exchange in SendOfferAsync.
                this.DhParameters = DhParameters ?? throw new ArgumentNullException (nameof (DhParameters));

                // The parameter strength must match the flag exactly, e.g. DhE512 needs Strength
                // == 512. Otherwise the group in the offer would differ from the one the flag
                // names.
                if (Flag == KeyExchangeFlag.DhE512 && DhParameters.Strength != 512)
                    throw new ArgumentException ("The exchange was DHE512, but the parameters did not contain 512bit DH parameters.");

                // The password and non-password 4096 variants need the same group. The password
                // difference reaches the base class only through Flag.IsPasswordNeeded.
                if (Flag == KeyExchangeFlag.DhE4096 || Flag == KeyExchangeFlag.DhE4096Pw)
                {
                    if (DhParameters.Strength != 4096)
                        throw new ArgumentException ("The exchange was DHE4096, but the parameters did not contain 4096bit DH parameters.");
                }

                // An ephemeral exchanger is created per instance, so each exchange uses a fresh
                // private value.
                DhExchanger = new Security.KeyExchange.EphemeralDhExchanger (DhParameters);
            }
            else
                throw new NotSupportedException ("The provided exchange method is not supported.");
        }

        /// <summary>
        ///     Creates a new <see cref="DhExchangeInitiator" />.
        /// </summary>
        /// <param name="Context">The underlying communication context.</param>
        /// <param name="Flag">Type of key exchange.</param>
        /// <param name="OwnSalt">Own random salt bytes used to derive the key.</param>
        /// <param name="DhType">Key exchange method name. (DH or EC-DH)</param>
        /// <param name="Cipher">Cipher method name.</param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        public DhExchangeInitiator (ICommunicationContext Context, KeyExchangeFlag Flag, byte[] OwnSalt, byte[] DhType, byte[] Cipher, IArrayFactory ArrayFactory) : base (Context, OwnSalt, DhType, Cipher, Flag.IsPasswordNeeded, ArrayFactory)
        {
            // Both EC flags use curve P-521. As with the DH variants, the password flag changes
            // only what the base class receives.
            if (Flag == KeyExchangeFlag.EcDhEP521 || Flag == KeyExchangeFlag.EcDhEP521Pw)
                DhExchanger = new Security.KeyExchange.EphemeralEcDhExchanger ("P-521");
            else
                throw new NotSupportedException ("The provided exchange method is not supported.");
        }

        /// <summary>
        ///     Sends the DH/EC-DH offer (first message).
        /// </summary>
        /// <exception cref="Exception">
        /// The exception that was thrown while sending will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task SendOfferAsync ()
        {
            try
            {
                // Each public value carries a uint length prefix, so the receiver can split the
                // public value from the trailing salt.
                var PublicValue = DhExchanger.GetPublicValue ();
                var BinaryPubValueSize = EndianSafeBitConverter.GetBytes ((uint)PublicValue.Length);

                // EC-DH offers carry no parameters, since the curve is fixed by the flag. DH
                // offers put the binary group parameters first, then length, public value and own
                // salt.
                if (DhParameters == null)
                    await Context.Processor.AddItemAsync (new KeyExchangePacket (ArrayFactory).CreateOffer (ArrayUtilities.Concatenate (BinaryPubValueSize, PublicValue, OwnSalt), Context.OwnStructure)).ConfigureAwait (false);
                else
                {
                    var BinaryParameters = DhParameters.GetBinary ();
                    await Context.Processor.AddItemAsync (new KeyExchangePacket (ArrayFactory).CreateOffer (ArrayUtilities.Concatenate (BinaryParameters, BinaryPubValueSize, PublicValue, OwnSalt), Context.OwnStructure)).ConfigureAwait (false);
                }

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "DH exchange offer sent.");
            }
            catch (Exception e)
            {
                // Besides wrapping the exception, GatherExceptions notifies the processor's
                // registered sub-systems of the failure before it is logged and rethrown.
                var DispatchInfo = GatherExceptions (e);

                Logger.Log (this, LogLevel.Error, "An error occured during the key exchange stage.", DispatchInfo.SourceException);

                // Rethrows through the dispatch info, so the original stack trace is kept.
                DispatchInfo.Throw ();
                throw;
            }
        }

        /// <summary>
        ///     Receives the DH/EC-DH response (second message)
        /// </summary>
        /// <returns>Common shared secret.</returns>
        /// <exception cref="Exception">
        /// The exception that was thrown while sending will be re-thrown.
        /// Also all other managed and unmanaged registered sub-systems of the <see cref="IRawPacketProcessor" /> will be notified if an exception has been thrown.
        /// </exception>
        public virtual async Task<RawKeyMaterial> ReceiveResponseAsync ()
        {
            try
            {
                var Packet = new KeyExchangePacket (ArrayFactory);

                var Packets = await Context.Processor.GetFullPacketAsync (Context.ReceiveTimeout).ConfigureAwait (false);
                var Response = Packet.ParseResponse (Packets);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log (this, LogLevel.Information, "DH exchange response received.");

                var Offset = 0;
                // The offset is advanced past the length prefix. The checked cast throws
                // OverflowException for lengths above int.MaxValue, which a signed array length
                // cannot hold.
                var otherPubValueSize = checked ((int)EndianSafeBitConverter.GetUInt (Response.GetUnderlyingArray (), ref Offset));
                var publicValue = ArrayUtilities.Copy (Response.GetUnderlyingArray (), Offset, otherPubValueSize);

                // Example: a 133-byte public value after the prefix leaves Offset at prefix length
                // + 133. Every byte after that is the peer's salt.
                Offset += publicValue.Length;

                // The salt takes all remaining bytes and may be empty. A response shorter than
                // prefix plus public value makes this length negative, and the allocation throws.
                var otherSalt = new byte[Response.Count - Offset];
                Buffer.BlockCopy (Response.GetUnderlyingArray (), Offset, otherSalt, 0, otherSalt.Length);

                // The confirmation is sent before the shared secret is computed. A failure in
                // CalculateKeyMaterial therefore surfaces only after the peer has been confirmed.
                await new KeyExchangeConfirmer (Context, ArrayFactory).InitiatorSendConfirmationAsync ().ConfigureAwait (false);

                // HasUserPasswordInput comes from Flag.IsPasswordNeeded in the base constructor.
                // Own salt is always passed before the peer's salt.
                return HasUserPasswordInput ? CreateResultWithPassword (DhExchanger.CalculateKeyMaterial (publicValue), OwnSalt, otherSalt) : CreateResult (DhExchanger.CalculateKeyMaterial (publicValue), OwnSalt, otherSalt);
            }
            catch (Exception e)
            {
                var DispatchInfo = GatherExceptions (e);

                Logger.Log (this, LogLevel.Error, "An error occured during the key exchange stage.", DispatchInfo.SourceException);

                DispatchInfo.Throw ();
                throw;
            }
        }
    }
}
