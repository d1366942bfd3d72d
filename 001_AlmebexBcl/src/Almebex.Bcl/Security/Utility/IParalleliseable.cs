/*
 * Exposes the IsParalleliseable flag shared by signers, verifiers, encryptors and decryptors.
 */
namespace Almebex.Bcl.Security.Utility
{
	public interface IParalleliseable
	{
		bool IsParalleliseable { get; }
	}
}
