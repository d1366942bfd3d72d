/*
 * Stamps each raw packet with the next number from the sequence provider, written as
 * EndianSafeBitConverter bytes into the packet's sequence part.
 */
using System;
using System.Text;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Dataflow.Pipeline.Send
{
	public class Sequencer : TransformingElement<IRawPacket, IRawPacket>
	{
		protected ISequenceProvider Sequence { get; }

		/// <summary>
		/// Fixed to one packet at a time so numbers are drawn in the order packets arrive.
		/// </summary>
		public Sequencer(ISequenceProvider Sequence, PipelineSettings Settings)
			: base(Settings, 1)
		{
			this.Sequence = Sequence ?? throw new ArgumentNullException(nameof(Sequence));
		}

		protected override IRawPacket Transform(IRawPacket Item)
		{
			Item.SetPacketPart(KnownPacketParts.Sequence, EndianSafeBitConverter.GetBytes(Sequence.IncreaseSequence()).AsIArray());
			return Item;
		}

		/// <summary>
		/// The new element shares the same provider instance.
		/// </summary>
		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			return new Sequencer(Sequence, Settings);
		}
	}
}
