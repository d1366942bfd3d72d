/*
 * Decrypts a packet's encrypted-data part and stores the result as its plain-data part. It
 * modifies the packet in place and passes the same object on. It runs in parallel only when the
 * decryptor reports that it can.
 */
using System;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Symmetric;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public class Decryptor : TransformingElement<IRawPacket, IRawPacket>
	{
		protected IDecryptor Decrypt { get; }

		public Decryptor(PipelineSettings Settings, IDecryptor Decrypt)
			: base(Settings, Decrypt.IsParalleliseable ? Settings.Parallelism : 1)
		{
			this.Decrypt = Decrypt ?? throw new ArgumentNullException(nameof(Decrypt));
		}

		protected override IRawPacket Transform(IRawPacket Item)
		{
			Item.SetPacketPart(KnownPacketParts.PlainData, Decrypt.Decrypt(Item.GetPacketPart(KnownPacketParts.EncryptedData)));

			return Item;
		}

		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			return new Decryptor(Settings, Decrypt);
		}
	}
}
