using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Authentication;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public partial class Verifier : TransformingElement<IRawPacket, IRawPacket>
	{
		protected IMessageVerifier MessageVerifier { get; }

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
			return new Verifier(Settings, MessageVerifier);
		}
	}
}
