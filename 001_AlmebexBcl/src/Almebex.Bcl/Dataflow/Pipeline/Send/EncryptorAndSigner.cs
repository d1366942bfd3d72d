/*
 * Joins an Encryptor followed by a Signer into one pipeline element over raw packets, with both
 * inner stages built from the same settings.
 */
using System.Linq;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Symmetric;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Dataflow.Pipeline.Send
{
	public class EncryptorAndSigner : CombinedElement<IRawPacket>
	{
		public EncryptorAndSigner(PipelineSettings Settings, IEncryptor Encryptor, IMessageSigner Signer)
			: base(Settings, new IPipelineConsumerProducer<IRawPacket, IRawPacket>[] { new Encryptor(Settings, Encryptor), new Signer(Settings, Signer) }
		)
		{

		}

		protected EncryptorAndSigner(PipelineSettings Settings, Encryptor Encryptor, Signer Signer)
			: base(Settings, new IPipelineConsumerProducer<IRawPacket, IRawPacket>[] { Encryptor, Signer })
		{

		}

		/// <summary>
		/// Recreate on each inner stage disconnects and completes it. This relies on the first
		/// inner element being the Encryptor and the last the Signer, as both constructors arrange.
		/// </summary>
		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			return new EncryptorAndSigner(Settings, InternalElements.First().Recreate() as Encryptor, InternalElements.Last().Recreate() as Signer);
		}
	}
}
