/*
 * Derives output bytes of the requested length from password bytes.
 */
namespace Almebex.Bcl.Security.KeyDerivation
{
	public interface IPasswordDeriver
	{
		byte[] Derive(byte[] Password, int OutputLength);
	}
}
