using System.Collections.Generic;

namespace Almebex.Bcl.Protocol.Packets.Structure
{
	/// <summary>
	/// Interface of an packet structure. (Defines the size and layout of an packet.)
	/// </summary>
	public interface IPacketStructure
	{
		/// <summary>
		/// Parts by name; a dictionary keeps no order, so each part's Order carries it.
		/// </summary>
		IReadOnlyDictionary<string, IPartStructure> PacketParts { get; }
		int GetSizeOfPart(string Part);
	}
}
