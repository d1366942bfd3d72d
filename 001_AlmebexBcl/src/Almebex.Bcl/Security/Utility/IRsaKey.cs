/*
 * RSA key components as byte arrays, including modulus, exponent, P, Q, CRT values and D, plus
 * Strength.
 */
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
	public interface IRsaKey : IAsymmetricKey
	{
		byte[] Modulus { get; }
		byte[] Exponent { get; }
		byte[] P { get; }
		byte[] Q { get; }
		byte[] DP { get; }
		byte[] DQ { get; }
		byte[] InverseQ { get; }
		byte[] D { get; }
		int Strength { get; }
	}
}
