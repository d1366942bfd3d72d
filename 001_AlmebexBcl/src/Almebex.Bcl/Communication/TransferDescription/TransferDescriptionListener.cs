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
    /// Handles the "transfer description" stage of a file/stream transfer communication.
    /// </summary>
    public class TransferDescriptionListener : AbstractCommunicationHandler
    {
        /// <summary>
        /// Creates new transfer description listener.
        /// </summary>
        /// <param name="Context">Communication context with processor and timeouts.</param>
        /// <param name="ArrayFactory">Array factory for packet transfer.</param>
        public TransferDescriptionListener(ICommunicationContext Context, IArrayFactory ArrayFactory) : base(Context, ArrayFactory) { }

        /// <summary>
        /// Receives a transfer description.
        /// </summary>
        /// <returns>Description of transfer.</returns>
        public virtual async Task<ITransferDescription> ReceiveDescriptionAsync()
        {
            try
            {
                var Packet = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Transfer description received.", "ReceiveDescriptionAsync");

                var Handler = new TransferDescriptionPacket(ArrayFactory);

                // A request packet is not a description. It is reported to the caller by throwing
                // TransferRequestedException with the parsed name, and the catch filter lets that
                // exception through unlogged.
                if (Handler.IsRequest(Packet))
                {
                    if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "The initiating side requested a transfer.", "ReceiveDescriptionAsync");

                    throw new TransferRequestedException(Handler.ParseRequest(Packet));
                }

                // On refusal this side closes its outgoing direction, then waits up to
                // EndingTimeout for the other side to close. Only then does it throw, so the
                // caller sees the exception after the communication has ended.
                if (Handler.IsRefusal(Packet))
                {
                    if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "The listening side refused the transfer request.", "ReceiveDescriptionAsync");

                    await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                    await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);

                    throw new TransferRefusedException("The listening side refused the transfer request.");
                }

                // Any packet that is neither a request nor a refusal is parsed as a transfer
                // description.
                return Handler.ParseTransferDescription(Packet);
            }

            catch (Exception ExceptionInstance) when (!(ExceptionInstance is TransferRequestedException || ExceptionInstance is TransferRefusedException))
            {
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "ReceiveDescriptionAsync");

                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends the answer of refusing the transfer. Completes the packet and the whole communication process at the end, but exchange of keys and storage handler stays still initialized.
        /// </summary>
        public virtual async Task SendRefusalAsync()
        {
            try
            {
                // The refusal must be queued before outgoing communication is completed; otherwise
                // it would be added after this side has closed its direction.
                await Context.Processor.AddItemAsync(new TransferDescriptionPacket(ArrayFactory).CreateRefusal(Context.OwnStructure)).ConfigureAwait(false);

                await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                // Waits up to EndingTimeout for the initiating side to close its direction as
                // well.
                await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);
            }

            catch (Exception ExceptionInstance)
            {
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "SendRefusalAsync");

                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends the answer of accepting the transfer.
        /// </summary>
        public virtual async Task SendAcceptanceAsync()
        {
            try
            {
                // Unlike a refusal, acceptance leaves both directions open so the transmission
                // stage can follow on the same communication.
                await Context.Processor.AddItemAsync(new TransferDescriptionPacket(ArrayFactory).CreateAcceptance(Context.OwnStructure)).ConfigureAwait(false);
            }

            catch (Exception ExceptionInstance)
            {
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "SendAcceptanceAsync");

                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends the answer of accepting the transfer. Allows the listen side a new acceptance level part. Accepts all contents specified in collection.
        /// </summary>
        /// <param name="ContinuedElements">Elements that are to be associated with this side and be accepted.</param>
        public virtual async Task SendAcceptanceAsync(System.Collections.Generic.IEnumerable<ITransferElement> ContinuedElements)
        {
            try
            {
                // The accepted contents are exactly those passed here. This is how the listening
                // side declines part of what was offered.
                await Context.Processor.AddItemAsync(new TransferDescriptionPacket(ArrayFactory).CreateAcceptance(ContinuedElements, Context.OwnStructure)).ConfigureAwait(false);
            }

            catch (Exception ExceptionInstance)
            {
                var ExceptionInfo = GatherExceptions(ExceptionInstance);

                Logger.Log(this, LogLevel.Error, "An error occured during the transfer description stage.", ExceptionInfo.SourceException, "SendAcceptanceAsync");

                ExceptionInfo.Throw();
                throw;
            }
        }
    }
}
