using System.Collections.Generic;

namespace Almebex.Bcl.Protocol.Transfer
{
	/// <summary>
	/// Interface of an TransferDescription. (Contains the elements of the transfer.)
	/// </summary>
	public interface ITransferDescription
	{
		string Name { get; }
		bool IsEmbedded { get; }

		/// <summary>
		/// Elements keyed by ulong, the same type as ITransferElement.ID.
		/// </summary>
		IReadOnlyDictionary<ulong, ITransferElement> Elements { get; }
		/// <summary>
		/// Top of the element tree; its Parent is null.
		/// </summary>
		ITransferElement RootElement { get; }
		/// <summary>
		/// Extra named byte values beside the fixed fields.
		/// </summary>
		IReadOnlyDictionary<string, byte[]> AuxiliaryFields { get; }

		/// <summary>
		/// Adds an element.
		/// </summary>
		/// <param name="Element">Element to be added.</param>
		void AddElement(ITransferElement Element);

		/// <summary>
		/// Add an auxiliary ketch-value pair.
		/// </summary>
		/// <param name="FieldName">Key(Name).</param>
		/// <param name="Value">Value.</param>
		void AddAuxiliaryField(string FieldName, byte[] Value);

		/// <summary>
		/// Gets the bytes to be sendt using this instance.
		/// </summary>
		byte[] GetBytes();
	}
}
