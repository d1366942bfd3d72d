/*
 * Single factory method returning an IArray of a given length.
 */
namespace Almebex.Bcl.Utility.Arrays
{
	public interface IArrayFactory
	{
		IArray CreateNew(int Length);
	}
}
