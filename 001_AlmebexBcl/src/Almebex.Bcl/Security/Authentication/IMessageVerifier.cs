/*
 * Checks a signature against data, returning a boolean; exposes SignatureSize and inherits
 * clearing and the IsParalleliseable flag.
 */
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Authentication
{
	public interface IMessageVerifier : IClearable, IParalleliseable
	{
		int SignatureSize { get; }

		/// <summary>
		/// Verifies an signature.
		/// </summary>
		bool VerifySignature(IUnControlledArray Signature, IUnControlledArray Data);
	}
}
