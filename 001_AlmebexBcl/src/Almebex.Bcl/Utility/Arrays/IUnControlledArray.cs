using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Utility.Arrays
{
	/// <summary>
	/// A read only view of an array whose lifetime is controlled by someone else.
	/// </summary>
	public interface IUnControlledArray : IReadOnlyList<byte>
	{
		byte[] GetUnderlyingArray();

		byte[] ToArray();

		ArraySegment<byte> ToArraySegment();
	}
}
