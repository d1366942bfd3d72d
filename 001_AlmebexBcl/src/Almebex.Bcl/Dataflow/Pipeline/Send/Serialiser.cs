/*
 * Turns each raw packet into the byte array sent on the wire and disposes the packet afterwards.
 */
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Dataflow.Pipeline.Send
{
	public class Serialiser : TransformingElement<IRawPacket, IArray>
	{
		public Serialiser(PipelineSettings Settings)
			: base(Settings)
		{
			
		}

		protected override IArray Transform(IRawPacket Item)
		{
			// The data is read before Dispose, which is the packet's last use here.
			IArray Output = Item.GetData();
			Item.Dispose();
			return Output;
		}

		protected override IPipelineConsumerProducer<IRawPacket, IArray> RecreateProducerConsumer()
		{
			return new Serialiser(Settings);
		}
	}
}
