using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Utility.Arrays
{
	/// <summary>
	/// An array whose memory may not be handed out, only read and written element by element.
	/// </summary>
	public interface IUnManageableArray : IEnumerable<byte>, IDisposable
	{
		int Count { get; }

		bool IsDisposed { get; }

		byte this[int i] { get; set; }

		byte[] ToArray();

		void Resize(int NewSize);
	}
}
