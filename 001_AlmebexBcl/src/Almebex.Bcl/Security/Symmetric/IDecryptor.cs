using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;

namespace Almebex.Bcl.Security.Symmetric
{
	/// <summary>
	/// Counterpart of IEncryptor for reading data back.
	/// </summary>
	public interface IDecryptor : IClearable, IParalleliseable
	{
		/// <returns>Memory space may be higher that actual decrypted size. Use length to determan actual count.</returns>
		IArray Decrypt(IUnControlledArray Input);
	}
}
