/*
 * Asynchronously decides, with cancellation, whether a described transfer is accepted, returning
 * the verdict and ulong-keyed streams.
 */
using Almebex.Bcl.Protocol.Transfer;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Bcl.HighLevel.Utility
{
	public interface ITransferApprover
	{
		Task<(bool accepted, IReadOnlyDictionary<ulong, Stream> Streams)> TryAcceptTransferAsync(ITransferDescription Description, CancellationToken Cancel);
	}
}
