/*
 * Turns each received byte array into a raw packet laid out by the given structure and tags it
 * with the next sequence number, encoded by EndianSafeBitConverter. A parallelism of 1 keeps the
 * numbers in arrival order.
 */
using System;

using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public class DeSerialiser : TransformingElement<IArray, IRawPacket>
	{
		protected ISequenceProvider Sequence { get; }

		protected IPacketStructure Structure { get; }

		protected IArrayFactory ArrayFactory { get; }

		public DeSerialiser(ISequenceProvider Sequence, IPacketStructure Structure, IArrayFactory ArrayFactory, PipelineSettings Settings)
			: base(Settings, 1)
		{
			this.Sequence = Sequence ?? throw new ArgumentNullException(nameof(Sequence));
			this.Structure = Structure ?? throw new ArgumentNullException(nameof(Structure));
			this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
		}

		protected override IRawPacket Transform(IArray Item)
		{
			// IncreaseSequence returns the number from before the increment, so the first packet
			// gets the provider's starting value.
			return RawPacket.CreateFromExistingPacketData(Structure, Item, EndianSafeBitConverter.GetBytes(Sequence.IncreaseSequence()).AsIArray(), ArrayFactory);
		}

		protected override IPipelineConsumerProducer<IArray, IRawPacket> RecreateProducerConsumer()
		{
			// Reusing the same sequence provider lets a recreated element continue numbering
			// instead of restarting.
			return new DeSerialiser(Sequence, Structure, ArrayFactory, Settings);
		}
	}
}
