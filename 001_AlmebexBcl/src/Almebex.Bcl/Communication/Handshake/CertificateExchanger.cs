using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Almebex.Bcl.Communication.Handshake
{
    /// <summary>A certificate exchanger used during the handshake.</summary>
    public class CertificateExchanger : AbstractHandshakeStage
    {
        /// <summary>The initialization vector used during the handshake.</summary>
        protected byte[] Iv { get; }

        /// <summary>Creates a new certificate exchanger.</summary>
        /// <param name="Context">The communication context.</param>
        /// <param name="ArrayFactory">The array factory.</param>
        /// <param name="Iv">The handshake initialization vector.</param>
        /// <param name="MaximalPacketCount">The maximal packet count to use.</param>
        public CertificateExchanger(ICommunicationContext Context, IArrayFactory ArrayFactory, byte[] Iv, int MaximalPacketCount) : base(Context, ArrayFactory, MaximalPacketCount)
            => this.Iv = Iv ?? throw new ArgumentNullException(nameof(Iv));

        /// <summary>Sends the certificate exchange and processes the incoming certificate exchange to ensure the other side can decrypt our data and vice versa.</summary>
        /// <param name="Certificate">Our certificate chain.</param>
        /// <param name="HandshakeData">The handshake data to sign.</param>
        /// <param name="Signer">The message signer used to sign the handshake data.</param>
        /// <returns>A task that represents the completion of the task. The task contains all data packets that were transmitted.</returns>
        public virtual async Task<byte[]> SendCertificateExchangeAsync(byte[] Certificate, byte[] HandshakeData, IMessageSigner Signer)
        {
            try
            {
                var Packets = new HandshakePacket(ArrayFactory).CreateExchange(Certificate, Iv, HandshakeData, Signer, Context.OwnSequence, Context.OwnStructure);
                // This is the sent transcript: each packet's sequence part followed by its data,
                // in packet order. It must be built exactly as ReceiveCertificateExchangeAsync
                // builds it, because the peer derives its stream IV from that copy.
                var Data    = ArrayUtilities.Concatenate(Packets.Select(x => ArrayUtilities.Concatenate(new IUnControlledArray[] { x.GetPacketPart(KnownPacketParts.Sequence), x.GetData() })).ToArray());

                await Context.Processor.AddItemAsync(Packets).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "Certificate exchange offer sent.");

                // This ends plaintext sending for this stage. The handler afterwards replaces the
                // processor with one that signs and verifies.
                await Context.Processor.CompleteOutgoingPipelineAsync().ConfigureAwait(false);

                return Data;
            }
            catch (Exception Exception)
            {
                ExceptionDispatchInfo EDI = GatherExceptions(Exception);
                Logger.Log(this, LogLevel.Error, "An error occured during the certificate exchange stage.", EDI.SourceException);
                EDI.Throw();
                // This line is never reached, because EDI.Throw always throws. The catch block
                // still has to end in a throw.
                throw;
            }
        }

        /// <summary>Processes the certificate exchange of the other side and validates all certificates.</summary>
        /// <param name="IsInitiator">Whether this instance represents the initiator.</param>
        /// <returns>A task that represents the completion of the task. The task contains the processed certificate exachange result.</returns>
        public virtual async Task<(byte[] InitiatorVector, byte[] AcceptorVector, byte[] Certificate, byte[] Signature, byte[] ExchangeData, byte[] SignatureBlock)> ReceiveCertificateExchangeAsync(bool IsInitiator)
        {
            try
            {
                var Packets = await GetPackets().ConfigureAwait(false);
                var Data    = ArrayUtilities.Concatenate(Packets.Select(x => ArrayUtilities.Concatenate(new IUnControlledArray[] { x.GetPacketPart(KnownPacketParts.Sequence), x.GetData() })).ToArray());

                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "Certificate exchange response received.");

                // Incoming completion happens before parsing, so a parse failure still leaves the
                // plaintext pipeline closed.
                await Context.Processor.CompleteIncomingPipelineAsync().ConfigureAwait(false);
                var (Certificate, OtherIv, Signature, SignatureBlock) = new HandshakePacket(ArrayFactory).ParseExchange(Packets, Context.OtherStructure);

                // The tuple always holds the initiator's IV first and the listener's IV second,
                // whichever side runs this.
                return IsInitiator ? (Iv, OtherIv, Certificate, Signature, Data, SignatureBlock) :
                                     (OtherIv, Iv, Certificate, Signature, Data, SignatureBlock);
            }
            catch (Exception Exception)
            {
                ExceptionDispatchInfo EDI = GatherExceptions(Exception);
                // The initiator sends its exchange first. A peer that rejects that certificate
                // closes the connection, and the closure shows up here as a
                // CommunicationException. Only one level of InnerException is inspected.
                if (IsInitiator && (
                    EDI.SourceException is CommunicationException ||
                    EDI.SourceException.InnerException is CommunicationException)
                )
                {
                    var Exc = new UntrustedCertificateException("The communication was closed, this probably means the other side did not trust the certificate.", EDI.SourceException);
                    Logger.Log(this, LogLevel.Error, Exc.Message);
                    throw Exc;
                }
                Logger.Log(this, LogLevel.Error, "An error occured during the certificate exchange stage.", EDI.SourceException);
                EDI.Throw();
                throw;
            }
        }
    }
}
