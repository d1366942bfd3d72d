using System.Collections.Generic;

namespace Almebex.Bcl.Protocol.Packets.Structure
{
	/// <summary>
	/// Contains an packet structure part.
	/// </summary>
	public interface IPartStructure
	{
		int Order { get; }
		int Size { get; }

		/// <summary>
		/// Indicates if the size of this part is variable.
		/// </summary>
		bool IsSizeVariable { get; }

		IReadOnlyList<string> SubParts { get; }

		/// <summary>
		/// Tells whether SubParts lists the names this part is built from.
		/// </summary>
		bool IsMadeOfSubParts { get; }
	}
}
