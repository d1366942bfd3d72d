/*
 * Yields its own public value, checks a peer's, and computes key material from one.
 */
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyExchange
{
	public interface IDhExchanger
	{
		byte[] GetPublicValue();
		byte[] CalculateKeyMaterial(byte[] PublicValue);
		bool ValidatePublicValue(byte[] PublicValue);
	}
}
