/*
 * Encrypts each raw packet in place: the plain data part is encrypted and stored as the encrypted
 * data part, and the same packet object moves on.
 */
using System;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Symmetric;

namespace Almebex.Bcl.Dataflow.Pipeline.Send
{
	public class Encryptor : TransformingElement<IRawPacket, IRawPacket>
	{
		protected IEncryptor Encrypt { get; }

		/// <summary>
		/// Uses the settings' parallelism only when the encryptor reports it can run in parallel;
		/// otherwise it handles one packet at a time.
		/// </summary>
		public Encryptor(PipelineSettings Settings, IEncryptor Encrypt)
			: base(Settings, Encrypt.IsParalleliseable ? Settings.Parallelism : 1)
		{
			this.Encrypt = Encrypt ?? throw new ArgumentNullException(nameof(Encrypt));
		}

		protected override IRawPacket Transform(IRawPacket Item)
		{
			Item.SetPacketPart(KnownPacketParts.EncryptedData, Encrypt.Encrypt(Item.GetPacketPart(KnownPacketParts.PlainData)));
			return Item;
		}

		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			return new Encryptor(Settings, Encrypt);
		}
	}
}
