/*
 * Checks each packet's MAC against its MAC base with the given message verifier and passes
 * authentic packets on unchanged. A failed check throws MessageAuthenticationFailedException, so
 * that packet is never returned. Parallelism is used only when the verifier allows it.
 */
using System;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Authentication;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public class Verifier : TransformingElement<IRawPacket, IRawPacket>
	{
		protected IMessageVerifier MessageVerifier { get; }

		public Verifier(PipelineSettings Settings, IMessageVerifier MessageVerifier)
			: base(Settings, MessageVerifier.IsParalleliseable ? Settings.Parallelism : 1)
		{
			this.MessageVerifier = MessageVerifier ?? throw new ArgumentNullException(nameof(MessageVerifier));
		}

		protected override IRawPacket Transform(IRawPacket Item)
		{
			if (!MessageVerifier.VerifySignature(Item.GetPacketPart(KnownPacketParts.Mac), Item.GetPacketPart(KnownPacketParts.MacBase)))
			{
				throw new MessageAuthenticationFailedException("Packet failed to authenticate.");
			}

			return Item;
		}

		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			// The recreated element reuses the same verifier instance.
			return new Verifier(Settings, MessageVerifier);
		}
	}
}
