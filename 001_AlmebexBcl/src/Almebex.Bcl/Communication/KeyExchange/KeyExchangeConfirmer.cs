using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.KeyExchange
{
    /// <summary>
    /// Exchanges the confirmation packet that closes a key exchange. It also decides when each
    /// direction of the current pipeline is completed.
    /// </summary>
    public class KeyExchangeConfirmer : AbstractCommunicationHandler
    {
        /// <inheritdoc />
        public KeyExchangeConfirmer(ICommunicationContext Context, IArrayFactory ArrayFactory) : base(Context,
            ArrayFactory)
        {
        }

        /// <summary>
        ///     Sends the secret confirmation packet. This assumes that the key exchange has concluded successfully.
        /// </summary>
        public virtual async Task InitiatorSendConfirmationAsync()
        {
            try
            {
                // The initiator completes its incoming side first and its outgoing side only after
                // the confirmation is queued. This makes the confirmation the last packet sent
                // through the current pipeline.
                await Context.Processor.CompleteIncomingPipelineAsync().ConfigureAwait(false);
                var pp = new KeyExchangePacket(ArrayFactory);
                await Context.Processor.AddItemAsync(pp.CreateConfirmation(Context.OwnStructure))
                    .ConfigureAwait(false);
                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "Key exchange confirmation sent.");
                await Context.Processor.CompleteOutgoingPipelineAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var ed = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the key exchange stage.", ed.SourceException);
                ed.Throw();
                throw;
            }
        }

        /// <summary>
        ///     Awaits the secret confirmation. If the packet was invalid, a timeout occured or the confirmation was not positive
        ///     this method fails and throws a <see cref="ProtocolException" />.
        /// </summary>
        /// <returns></returns>
        public virtual async Task ListenerReceiveConfirmationAsync()
        {
            try
            {
                // Mirrors InitiatorSendConfirmationAsync. The outgoing side is completed before
                // waiting, and the incoming side only after the confirmation has been read.
                await Context.Processor.CompleteOutgoingPipelineAsync().ConfigureAwait(false);
                var pp = new KeyExchangePacket(ArrayFactory);
                // When ParseConfirmation returns false, the exchange fails with ProtocolException.
                if (!pp.ParseConfirmation(await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout)
                    .ConfigureAwait(false)))
                    throw new ProtocolException("Key exhange was not confirmed properly.");
                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "Key exchange confirmation received.");
                await Context.Processor.CompleteIncomingPipelineAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var ed = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the key exchange stage.", ed.SourceException);
                ed.Throw();
                throw;
            }
        }

        /// <summary>
        ///     Sends the secret confirmation to the other side.
        ///     This assumes that the key exchange has concluded successfully.
        /// </summary>
        /// <returns></returns>
        public virtual async Task ListenerSendConfirmationAsync()
        {
            try
            {
                // Unlike InitiatorSendConfirmationAsync, this completes no pipeline.
                // KeyExchangeHandler calls it on a context whose processor was just rebuilt.
                var pp = new KeyExchangePacket(ArrayFactory);
                await Context.Processor.AddItemAsync(pp.CreateConfirmation(Context.OwnStructure))
                    .ConfigureAwait(false);
                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "Key exchange confirmation sent.");
            }
            catch (Exception ex)
            {
                var ed = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the key exchange stage.", ed.SourceException);
                ed.Throw();
                throw;
            }
        }

        /// <summary>
        ///     Awaits the secret confirmation. If the packet was invalid, a timeout occured or the confirmation was not positive
        ///     this method fails and throws a <see cref="ProtocolException" />.
        /// </summary>
        public virtual async Task InitiatorReceiveConfirmationAsync()
        {
            try
            {
                // Like ListenerSendConfirmationAsync, this completes no pipeline, because it runs
                // on the rebuilt context.
                var pp = new KeyExchangePacket(ArrayFactory);
                if (!pp.ParseConfirmation(await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout)
                    .ConfigureAwait(false)))
                    throw new ProtocolException("Key exhange was not confirmed properly.");
                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "Key exchange confirmation received.");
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
