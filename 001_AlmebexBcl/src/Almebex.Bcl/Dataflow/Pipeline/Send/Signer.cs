/*
 * Signs each raw packet: the signature of its MAC base part is written as its MAC part, and the
 * same packet moves on.
 */
using System;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Authentication;

namespace Almebex.Bcl.Dataflow.Pipeline.Send
{
	public class Signer : TransformingElement<IRawPacket, IRawPacket>
	{
		protected virtual IMessageSigner MessageSigner { get; }

		/// <summary>
		/// The null check sits inside the base call, so a missing signer raises
		/// ArgumentNullException before its IsParalleliseable is read.
		/// </summary>
		public Signer(PipelineSettings Settings, IMessageSigner MessageSigner)
			: base(Settings, (MessageSigner ?? throw new ArgumentNullException(nameof(MessageSigner))).IsParalleliseable ? Settings.Parallelism : 1)
		{
			this.MessageSigner = MessageSigner ?? throw new ArgumentNullException(nameof(MessageSigner));
		}

		protected override IRawPacket Transform(IRawPacket Item)
		{
			Item.SetPacketPart(KnownPacketParts.Mac, MessageSigner.CalculateSignature(Item.GetPacketPart(KnownPacketParts.MacBase)));
			return Item;

		}

		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			return new Signer(Settings, MessageSigner);
		}
	}
}
