/*
 * Asynchronously supplies a password as raw bytes, honouring a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Bcl.Security.KeyDerivation
{
	public interface IPasswordProvider
	{
		/// <param name="Cancel">Returns when canceled.</param>
		Task<byte[]> GetPasswordAsync(CancellationToken Cancel);
	}
}
