/*
 * Joins a Verifier and a Decryptor into one combined element, with the verifier listed first and
 * the decryptor second.
 */
using System.Linq;

using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Symmetric;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public class VerifierAndDecryptor : CombinedElement<IRawPacket>
	{
		public VerifierAndDecryptor(PipelineSettings Settings, IMessageVerifier Verifier, IDecryptor Decryptor) :
			base(Settings, new IPipelineConsumerProducer<IRawPacket, IRawPacket>[] {
				new Verifier(Settings, Verifier),
				new Decryptor(Settings, Decryptor) })
		{ }

		protected VerifierAndDecryptor(PipelineSettings Settings, Verifier Verifier, Decryptor Decryptor) :
			base(Settings, new IPipelineConsumerProducer<IRawPacket, IRawPacket>[] { Verifier, Decryptor })
		{ }

		protected override IPipelineConsumerProducer<IRawPacket, IRawPacket> RecreateProducerConsumer()
		{
			// Relies on the first inner element being the Verifier and the last being the
			// Decryptor. Each one is recreated, so the copy gets fresh elements that share the
			// same verifier and decryptor objects.
			return new VerifierAndDecryptor(Settings, InternalElements.First().Recreate() as Verifier, InternalElements.Last().Recreate() as Decryptor);
		}
	}
}
