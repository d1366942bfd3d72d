/*
 * Asymmetric key that may hold private data, exports public bytes, storable and clearable.
 */
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
	public interface IAsymmetricKey : IClearable, IStorageExportable
	{
		bool HasPrivateInformation { get; }
		byte[] ExportPublicBytes();
	}
}
