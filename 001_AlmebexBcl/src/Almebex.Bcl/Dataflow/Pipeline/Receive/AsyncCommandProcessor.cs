/*
 * Filters control packets out of the received stream. Keep-alives are dropped. Pause and continue
 * requests and notifications become calls on the shared PauseHandler and are dropped as well.
 * Every other packet passes through unchanged. With a parallelism of 1, control packets take
 * effect in arrival order relative to data packets. If the dataflow block faults, its exception is
 * handed to the PauseHandler through SignalError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using Almebex.Bcl.Protocol.Packets;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public class AsyncCommandProcessor : MultiTransformingElement<IRawPacket, IRawPacket>, ICommandProcessor<IRawPacket, IRawPacket>
	{
		public PauseHandler PauseHandler { get; }

		public AsyncCommandProcessor(PipelineSettings Settings, PauseHandler PauseHandler)
			: base(Settings, 1)
		{
			this.PauseHandler = PauseHandler ?? throw new ArgumentNullException(nameof(PauseHandler));
			Block.Completion.ContinueWith((task) => PauseHandler.SignalError(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}

		protected override IEnumerable<IRawPacket> Transform(IRawPacket Item)
		{
			if (Item.IsOfPacketType(KnownPacketTypes.KeepAlive))
			{
				return new IRawPacket[0];
			}

			if (Item.IsOfPacketType(KnownPacketTypes.PauseRequest))
			{
				PauseHandler.SignalPause();

				return new IRawPacket[0];
			}

			if (Item.IsOfPacketType(KnownPacketTypes.ContinueRequest))
			{
				PauseHandler.SignalContinuation();

				return new IRawPacket[0];
			}

			if (Item.IsOfPacketType(KnownPacketTypes.PauseNotification))
			{
				PauseHandler.SetPaused();

				return new IRawPacket[0];
			}

			if (Item.IsOfPacketType(KnownPacketTypes.ContinueNotification))
			{
				PauseHandler.SetUnPaused();

				return new IRawPacket[0];
			}

			return new IRawPacket[] { Item };
		}

		public new ICommandProcessor<IRawPacket, IRawPacket> Recreate()
		{
			return base.Recreate() as ICommandProcessor<IRawPacket, IRawPacket>;
		}

		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			// The recreated element shares the same PauseHandler, so pause state carries over when
			// the pipeline is rebuilt.
			return new AsyncCommandProcessor(Settings, PauseHandler);
		}
	}
}
