using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.KeyExchange;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.KeyExchange
{
    /// <summary>
    ///     This class represents the listener side of the key exchange.
    ///     It receives the offer and sends a response.
    /// </summary>
    public class DhExchangeListener : AbstractDhExchanger
    {
        /// <summary>
        ///     The exchange types recognized and supported by this class.
        /// </summary>
        public static List<KeyExchangeFlag> SupportedExchangeTypes
        {
            // A new list is built on every access, so callers cannot change the supported set.
            get => new List<KeyExchangeFlag>
            {
                KeyExchangeFlag.DhE512, KeyExchangeFlag.DhE4096, KeyExchangeFlag.DhE4096Pw, KeyExchangeFlag.EcDhEP521,
                KeyExchangeFlag.EcDhEP521Pw
            };
        }

        /// <summary>
        ///     The received public DH value of the other side.
        /// </summary>
        protected byte[] OtherPublicValue { get; set; }

        /// <summary>
        ///     The received salt of the other side.
        /// </summary>
        protected byte[] OtherSalt { get; set; }

        /// <summary>
        ///     The key exchange type used by this side.
        /// </summary>
        public KeyExchangeFlag Flag { get; }

        /// <summary>
        ///     Returns true when the other side sent DH parameters.
        /// </summary>
        public bool DidReceiveParameters => Parameters != null;

        /// <summary>
        ///     The received DH parameters.
        /// </summary>
        public IDiffieHellmannParameters Parameters { get; protected set; }

        /// <summary>
        ///     Creates a new <see cref="DhExchangeListener" />.
        /// </summary>
        /// <param name="Context">The underlying communication context.</param>
        /// <param name="Flag">Type of key exchange.</param>
        /// <param name="OwnSalt">Own random salt bytes used to derive the key.</param>
        /// <param name="DhType">Key exchange method name. (DH or EC-DH)</param>
        /// <param name="Cipher">Cipher method name.</param>
        /// <param name="ArrayFactory">Architecture specific array factory.</param>
        public DhExchangeListener(ICommunicationContext Context, KeyExchangeFlag Flag, byte[] OwnSalt, byte[] DhType, byte[] Cipher, IArrayFactory ArrayFactory) : base(Context, OwnSalt, DhType, Cipher, Flag.IsPasswordNeeded, ArrayFactory)
        {
            // Only flags in SupportedExchangeTypes are accepted. None is not among them, so plain
            // transfer cannot go through this class.
            if (!SupportedExchangeTypes.Contains(Flag))
                throw new NotSupportedException("The provided exchange method is not supported.");

            this.Flag = Flag;
        }

        /// <summary>
        ///     Await the initial key exchange packet containing the DH parameters, the public value, the salt and the exchange
        ///     type.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ProtocolException"></exception>
        public virtual async Task ReceiveOfferAsync()
        {
            try
            {
                var pp = new KeyExchangePacket(ArrayFactory);
                var offer = pp.ParseOffer(await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout)
                    .ConfigureAwait(false));

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "DH exchange offer received.");

                // index is a read cursor through the offer. Parameter parsing advances it first,
                // then the length-prefixed public value, and whatever remains is the salt.
                var index = 0;

                // Only the finite-field DH flags carry parameters in the offer. For EC-DH the
                // offer starts directly with the public value length.
                if (Flag == KeyExchangeFlag.DhE4096 || Flag == KeyExchangeFlag.DhE4096Pw ||
                    Flag == KeyExchangeFlag.DhE512)
                {
                    // The 512-bit flag is held to the test certainty and the others to the regular
                    // one. Strength must match the flag exactly, so a 4096 flag rejects 512-bit
                    // parameters and the reverse.
                    var certainty = Flag == KeyExchangeFlag.DhE512 ? Constants.TestDiffieHellmannCertaintyRequirement : Constants.RegularDiffieHellmannCertaintyRequirement;
                    var strength = Flag == KeyExchangeFlag.DhE512 ? 512 : 4096;

                    try
                    {
                        // Reads the parameters from the start of the offer and moves index past
                        // them.
                        Parameters = new DiffieHellmannParameters(offer.GetUnderlyingArray(), ref index);
                        if (Parameters.Certainty < certainty || Parameters.Strength != strength)
                            throw new ProtocolException(
                                "The DH parameters provided by the other side did not match the requirements.");
                        DhExchanger = new EphemeralDhExchanger(Parameters);
                    }
                    catch (ArgumentException ex)
                    {
                        // Parameters that fail to parse surface as ArgumentException. They are
                        // rewrapped so that callers see ProtocolException for bad data from the
                        // peer.
                        throw new ProtocolException(
                            "The DH parameters provided by the other side were not valid.", ex);
                    }
                }
                else
                {
                    // The curve name is fixed. Every EC flag supported here uses P-521.
                    DhExchanger = new EphemeralEcDhExchanger("P-521");
                }

                // After any parameters comes a 4-byte unsigned length, then that many bytes of
                // public value, then the salt. With no parameters, a length of 200 and a 128-byte
                // salt give a 332-byte offer, with the salt starting at 204.
                var pubLength =
                    (int) EndianSafeBitConverter.GetUInt(offer.GetUnderlyingArray(), ref index);
                OtherPublicValue = ArrayUtilities.Copy(offer.GetUnderlyingArray(), index, pubLength);
                index += OtherPublicValue.Length;
                // The salt length is not transmitted. It is everything left in the offer, so any
                // trailing bytes count as salt.
                OtherSalt = ArrayUtilities.Copy(offer.GetUnderlyingArray(), index, offer.Count - index);

                // Do a quick public value test
                if (!DhExchanger.ValidatePublicValue(OtherPublicValue))
                    throw new ProtocolException(
                        "The public value provided by the other side was not not valid. Connection was terminated.");
            }
            catch (Exception ex)
            {
                // The exception chosen by GatherExceptions is logged and rethrown through its
                // dispatch info, which keeps its original stack trace.
                var ed = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the key exchange stage.", ed.SourceException);
                ed.Throw();
                throw;
            }
        }

        /// <summary>
        ///     Sends the key exchange response to the other side.
        ///     This method also signals the listener to check for a password and, if required, send and await a password
        ///     challenge.
        /// </summary>
        /// <returns>A <see cref="RawKeyMaterial" /> instance containing the key material computed from the DH exchange.</returns>
        public virtual async Task<RawKeyMaterial> SendResponseAsync()
        {
            try
            {
                // Concat pub value with length
                var ownPubVal = DhExchanger.GetPublicValue();
                // The response body mirrors the offer without parameters: a 4-byte length of this
                // side's public value, the value itself, then this side's salt.
                var ownPubValLength = EndianSafeBitConverter.GetBytes((uint) ownPubVal.Length);
                var pp = new KeyExchangePacket(ArrayFactory);

                await Context.Processor.AddItemAsync(pp.CreateResponse(
                    ArrayUtilities.Concatenate(ownPubValLength, ownPubVal, OwnSalt), Context.OwnStructure))
                    .ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "DH exchange response sent.");

                // Await conf
                await new KeyExchangeConfirmer(Context, ArrayFactory).ListenerReceiveConfirmationAsync()
                    .ConfigureAwait(false);

                // The confirmation is awaited before the shared secret is computed, so a failed
                // confirmation throws and no key material is returned. The salts go in as
                // initiator first (OtherSalt) and listener second (OwnSalt), because here the
                // other side is the initiator.
                if (HasUserPasswordInput)
                    return CreateResultWithPassword(DhExchanger.CalculateKeyMaterial(OtherPublicValue), OtherSalt,
                        OwnSalt);
                return CreateResult(DhExchanger.CalculateKeyMaterial(OtherPublicValue), OtherSalt, OwnSalt);
            }
            catch (Exception ex)
            {
                var ed = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the key exchange stage.", ed.SourceException);
                ed.Throw();
                throw;
            }
        }
    }
}
