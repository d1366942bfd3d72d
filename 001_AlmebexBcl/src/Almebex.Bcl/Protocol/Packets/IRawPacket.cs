using System;
using System.Collections.Generic;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
	/// <summary>
	/// Interface of an packet. Holds all the data related to an packet.
	/// </summary>
	public interface IRawPacket : IDisposable
	{
		/// <summary>
		/// Layout whose PacketParts keys are the PartKey values used by this packet.
		/// </summary>
		IPacketStructure Structure { get; }

		/// <summary>
		/// Sets/Updates an packet part.
		/// </summary>
		void SetPacketPart(string PartKey, IArray Data);

		/// <summary>
		/// Reads a part by the same PartKey given to SetPacketPart.
		/// </summary>
		IUnControlledArray GetPacketPart(string PartKey);
		/// <summary>
		/// Whole packet data as one array.
		/// </summary>
		IArray GetData();

		/// <summary>
		/// Indicates if a packet type/number combination.
		/// </summary>
		bool IsOfPacketType(IReadOnlyList<byte> Type);

		/// <summary>
		/// Gets a value indicating weather the packet is continued by an other packet.
		/// </summary>
		bool IsContinued();
	}
}
