/*
 * Encrypts an input array into an output IArray; also clearable and parallel-flagged.
 */
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Symmetric
{
	public interface IEncryptor : IClearable, IParalleliseable
	{
		IArray Encrypt(IUnControlledArray Input);
	}
}
