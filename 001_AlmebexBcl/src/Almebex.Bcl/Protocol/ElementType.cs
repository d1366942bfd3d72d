/*
 * Byte-sized kinds of transfer element; zero, the default value, names none.
 */
namespace Almebex.Bcl.Protocol
{
	public enum ElementType : byte
	{
		Folder = 1,
		File = 2,
		Stream = 3
	}
}
