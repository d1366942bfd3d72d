/*
 * Joins the signer and verifier interfaces into one type.
 */
namespace Almebex.Bcl.Security.Authentication
{
	public interface IMessageAuthenticator : IMessageSigner, IMessageVerifier
	{
		new int SignatureSize { get; }
	}
}
