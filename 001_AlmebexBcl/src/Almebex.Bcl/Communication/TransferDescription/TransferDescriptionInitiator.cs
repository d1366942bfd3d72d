using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Threading.Tasks;

namespace Almebex.Bcl.Communication.TransferDescription
{
    /// <summary>
    /// Handles the "transfer description" stage of a file/stream transfer communication. The text below is considered an introductory text for these handlers (<see cref="TransferDescriptionInitiator"/> and <see cref="TransferDescriptionListener"/>).
    /// <para>
    /// After the key negotiation stage has finished, the beginning of the transfer can be negotiated. This stage can further be divided in two sub stages - transfer description and transmission. <strong>In the current version both stages are executed stricly after each other.</strong>
    /// </para>
    /// <para>
    /// The transfer description stage starts with the <em>initiating side</em> sending a <see cref="TransferDescriptionPacket"/> containing the name() of the transfer()(as string).
    /// By this packet the originating side requests the transfer.
    /// </para>
    /// <para>
    /// Afterwards the communication switches direction and now the <em>listening side</em> has two choices:
    /// </para>
    /// <list type="bullet">
    /// <item>
    /// <term>Refuse the request</term>
    /// <description>Can be either done due to missing resources or simply because an unknown transfer name was received. The name is learned locally at point of usage afterwards, the refusal is sent in a <see cref="TransferDescriptionPacket"/>.</description>
    /// </item>
    /// <item>
    /// <term>Accept the request</term>
    /// <description>During the acceptance the mentioned previously locally learning of the transfer name switches from a local to a global state, as it now communicated to the initiating side (via a <see cref="TransferDescriptionPacket"/>).
    /// But there is an additional difference: The stage now remains in this direction, allowing the listening side to pseudo-initiate (the word "pseudo" has no meaning, just to be clearer)
    /// the first step of the subsequent sub stage by now communicating the details of the transmission beginning. Details? Yes, there is a reason for spending
    /// another packet for "just" accepting the transfer. The listening side has the ability to decline some or every of the file contents being offered. Currently supported
    /// file description elements may be found in the following namespace: <see cref="Almebex.Bcl.Protocol.Transfer.FileDescriptionElements"/></description>
    /// </item>
    /// </list>
    /// </summary>
    public class TransferDescriptionInitiator : AbstractCommunicationHandler
    {
        /// <summary>
        /// Creates new transfer description initiator.
        /// </summary>
        /// <param name="Context">Communication context with processor and timeouts.</param>
        /// <param name="ArrayFactory">Array factory for packet transfer.</param>
        public TransferDescriptionInitiator(ICommunicationContext Context, IArrayFactory ArrayFactory) : base(Context, ArrayFactory) { }

        /// <summary>
        /// Sends a transfer request to the listening side.
        /// </summary>
        /// <param name="TransferName">Caption for the transfer.</param>
        public async Task SendRequestAsync(string TransferName)
        {
            // This check sits outside the try block, so a null name goes straight to the caller
            // and is never logged as a stage error.
            if (TransferName == null) throw new ArgumentNullException(nameof(TransferName));

            try
            {
                // ConfigureAwait(false) keeps continuations off the caller's context. The same
                // holds for every await in these handlers.
                await Context.Processor.AddItemAsync(new TransferDescriptionPacket(ArrayFactory).CreateRequest(TransferName, Context.OwnStructure)).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Transfer request sent.", "SendRequestAsync");
            }

            catch (Exception ExceptionInstance)
            {
                // GatherExceptions yields both the exception to log (SourceException) and the
                // means to rethrow it.
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "SendRequestAsync");

                // Throw() is expected to raise the gathered exception. If it returns, the bare
                // throw rethrows the original one, and it also lets the compiler see that the
                // catch never falls through.
                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends a transfer description to the listening side.
        /// </summary>
        /// <param name="Description">Description of transfer.</param>
        public async Task SendDescriptionAsync(ITransferDescription Description)
        {
            if (Description == null) throw new ArgumentNullException(nameof(Description));

            try
            {
                await Context.Processor.AddItemAsync(new TransferDescriptionPacket(ArrayFactory).CreateTransferDescription(Description, Context.OwnStructure)).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Transfer description sent.", "SendDescriptionAsync");
            }

            catch (Exception ExceptionInstance)
            {
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "SendDescriptionAsync");

                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Receives the description of acceptance/refusal. 
        /// </summary>
        /// <param name="Description">Description that is filled with the answer of the listening side.</param>
        /// <returns>True for acceptance, false for refusal.</returns>
        public async Task<bool> ReceiveAnswerAsync(ITransferDescription Description)
        {
            if (Description == null) throw new ArgumentNullException(nameof(Description));

            try
            {
                var Handler = new TransferDescriptionPacket(ArrayFactory);

                // Waits at most Context.ReceiveTimeout for the listening side's answer.
                var Packet = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);

                // ParseAnswer writes into the Description passed in, so the caller reads the
                // answer's details from that object. Only the accept/refuse decision comes back as
                // the return value.
                bool Accepted = Handler.ParseAnswer(Packet, Description);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Transfer description answer received from the listening side.", "ReceiveAnswerAsync");

                // A refusal ends the whole communication. This side closes its outgoing direction
                // first, then waits up to EndingTimeout for the listening side to close its own.
                // The refusal is reported as false, not as an exception.
                if (!Accepted)
                {
                    await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                    await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);

                    if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "The listening side refused the transfer.", "ReceiveAnswerAsync");
                    return false;
                }

                // Acceptance leaves the communication open for the following stage.
                return true;
            }

            catch (Exception ExceptionInstance) when (!(ExceptionInstance is TransferRefusedException))
            {
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "ReceiveAnswerAsync");

                ExceptionInfo.Throw();
                throw;
            }
        }
    }
}
