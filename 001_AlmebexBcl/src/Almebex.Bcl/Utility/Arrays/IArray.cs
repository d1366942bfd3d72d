namespace Almebex.Bcl.Utility.Arrays
{
	/// <summary>
	/// An array owned by its holder, who disposes it.
	/// </summary>
	public interface IArray : IUnControlledArray, IUnManageableArray
	{
		new int Count { get; }

		new byte this[int i] { get; set; }

		new byte[] ToArray();

		IUnControlledArray AsUnControlled();
	}
}
