using System.Collections.Generic;

namespace Almebex.Bcl.Protocol.Transfer
{
	/// <summary>
	/// Interface of an transfer element. Holds the basic information needed to recreate the data.
	/// </summary>
	public interface ITransferElement
	{
		string Name { get; }
		ulong Size { get; }
		/// <summary>
		/// Settable so progress can be recorded; compare it with Size, both ulong.
		/// </summary>
		ulong CompletedSize { get; set; }
		ulong ID { get; }
		ulong ParentID { get; }
		ElementType Type { get; }
		
		/// <summary>
		/// Null if this instance is the root.
		/// </summary>
		ITransferElement Parent { get; set; }
		/// <summary>
		/// Read-only view; children are added through AddChildren.
		/// </summary>
		IReadOnlyList<ITransferElement> Children { get; }
		IReadOnlyDictionary<string, byte[]> AuxiliaryFields { get; }

		/// <summary>
		/// Adds an child to this.
		/// </summary>
		void AddChildren(ITransferElement Child);

		/// <summary>
		/// Add an auxiliary ketch-value pair.
		/// </summary>
		/// <param name="FieldName">Key(Name).</param>
		/// <param name="Value">Value.</param>
		void AddAuxiliaryField(string FieldName, byte[] Value);

		byte[] GetBytes();
		byte[] GetBytesRecursive();
		string GetPath();
	}
}
