using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;


namespace Almebex.Bcl.Communication.Transfer
{
  /// <summary>
  /// Provides an abstract base class for sender and receiver of a requested transfer.
  /// </summary>
  public abstract class TransferBase : AbstractCommunicationHandler
  {
    /// <summary>
    /// Gets the streams of the elements to use.
    /// </summary>
    protected IDictionary<UInt64, Stream> Streams { get; }
    /// <summary>
    /// Gets the transfer description to use.
    /// </summary>
    protected ITransferDescription Description { get; }
    /// <summary>
    /// Gets the associated cancellation token.
    /// </summary>
    protected CancellationToken Cancel { get; }

    /// <summary>
    /// Gets or sets the id of the element which is currently transferred.
    /// </summary>
    protected UInt64 CurrentElementId { get; set; }
    /// <summary>
    /// Gets the amount of elements to transfer.
    /// </summary>
    public UInt64 ElementCount { get; }
    /// <summary>
    /// Gets the amount of elements already transferred.
    /// </summary>
    public UInt64 CompletedCount { get; protected set; }
    /// <summary>
    /// Gets the total size of all elements to transfer.
    /// </summary>
    public UInt64 TotalSize { get; }
    /// <summary>
    /// Gets the size of all elements already transferred.
    /// </summary>
    public UInt64 CompletedSize { get; protected set; }
    /// <summary>
    /// Gets the name of the element currently transferring.
    /// </summary>
    public String CurrentElementName
    {
      // These three properties read the entry for CurrentElementId, so they follow whatever
      // element the derived class last assigned.
      get { return Description.Elements[CurrentElementId].Name; }
    }
    /// <summary>
    /// Gets the size of the element currently transferring.
    /// </summary>
    public UInt64 CurrentSize
    {
      get { return Description.Elements[CurrentElementId].Size; }
    }
    /// <summary>
    /// Gets the size of the current element already transferred.
    /// </summary>
    public UInt64 CurrentCompletedSize
    {
      get { return Description.Elements[CurrentElementId].CompletedSize; }
    }

    /// <summary>
    /// Creates a new transfer handler with the given parameters.
    /// </summary>
    /// <param name="Context">The communication context to use.</param>
    /// <param name="Description">The description of the elements to transfer.</param>
    /// <param name="Streams">The streams of the elements to be transferred.</param>
    /// <param name="Cancel">The CancellationToken to call at cancellation.</param>
    /// <param name="ArrayFactory">The array factory to use.</param>
    protected TransferBase(
      ICommunicationContext Context, ITransferDescription Description,
      IDictionary<UInt64, Stream> Streams, CancellationToken Cancel,
      IArrayFactory ArrayFactory
      ) : base(Context, ArrayFactory)
    {
      this.Cancel = Cancel;

      if (Description == null)
        throw new ArgumentNullException(nameof(Description));
      this.Description = Description;

      if (Streams == null)
        throw new ArgumentNullException(nameof(Streams));
      this.Streams = Streams;

      // Folders count toward neither total. ElementCount counts only unfinished elements, while
      // TotalSize includes the full size of finished ones. Example: files of size 10 (10 done) and
      // 5 (0 done) plus a folder give ElementCount 1 and TotalSize 15.
      ElementCount = 0;
      TotalSize = 0;
      foreach (KeyValuePair<UInt64, ITransferElement> ele in Description.Elements)
      {
        if (ele.Value.Type != Protocol.ElementType.Folder)
        {
          if (ele.Value.Size != ele.Value.CompletedSize) // the sender skips empty and completed elements
            ElementCount++;
          TotalSize += ele.Value.Size;
        }
      }
    }
  }
}
