/*
 * Curve key carrying curve name and id, coordinates X and Y, and D.
 */
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
	public interface IEcKey : IAsymmetricKey
	{
		string CurveName { get; }
		string CurveId { get; }

		byte[] X { get; }
		byte[] Y { get; }
		byte[] D { get; }
	}
}
