/*
 * Produces signatures over data arrays and exposes SignatureSize; inherits clearing and the
 * IsParalleliseable flag.
 */
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Authentication
{
	public interface IMessageSigner : IClearable, IParalleliseable
	{
		int SignatureSize { get; }

		/// <summary>
		/// Signs data.
		/// </summary>
		IArray CalculateSignature(IUnControlledArray Data);
	}
}
