using Almebex.Bcl.Protocol.Transfer;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Bcl.HighLevel.Utility
{
	/// <summary>
	/// Class used to obtain the TransferDescription for an given TransferName.
	/// </summary>
	public interface ITransferDescriptionProvider
	{
		/// <summary>
		/// Looks up the description for TransferName; Cancel lets a slow lookup be abandoned.
		/// </summary>
		Task<ITransferDescription> GetDescriptionAsync(string TransferName, CancellationToken Cancel);
	}
}
