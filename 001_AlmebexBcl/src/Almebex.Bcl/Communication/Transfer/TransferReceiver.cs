using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;


namespace Almebex.Bcl.Communication.Transfer
{
  /// <summary>
  /// Provides the handling of a transfer on the receiver side.
  /// </summary>
  public class TransferReceiver : TransferBase
  {
    /// <summary>
    /// Creates a new transfer handler with the given parameters.
    /// </summary>
    /// <param name="Context">The communication context to use.</param>
    /// <param name="Description">The description of the elements to transfer.</param>
    /// <param name="Streams">The streams of the elements to be transferred.</param>
    /// <param name="Cancel">The CancellationToken to call at cancellation.</param>
    /// <param name="ArrayFactory">The array factory to use.</param>
    public TransferReceiver(
      ICommunicationContext Context, ITransferDescription Description,
      IDictionary<UInt64,System.IO.Stream> Streams, CancellationToken Cancel,
      IArrayFactory ArrayFactory
      ) : base(Context, Description, Streams, Cancel, ArrayFactory) { }

    /// <summary>
    /// Receives all elements of the transfer asynchronously and writes it
    /// to the attached streams.
    /// Do not call more than once.
    /// </summary>
    public async Task ReceiveTransferAsync()
    {
      if(Logging.Logger.IsInformationLoggingEnabled)
        Logging.Logger.Log(
          this,
          Logging.LogLevel.Information,
          "Receiving transfer.",
          nameof(ReceiveTransferAsync));
      try
      {
        MiscellaneousPackets packetParser = new MiscellaneousPackets(ArrayFactory);
        // Each pass handles one element: a full description packet naming the element ID, then its
        // data packets. The loop ends once as many elements have completed as ElementCount gives.
        while (CompletedCount < ElementCount)
        {
          IEnumerable<IRawPacket> packet = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);
          // The parsed ID indexes both Description.Elements and Streams. An ID with no stream
          // makes the Streams indexer throw, which aborts the transfer.
          UInt64 elementId = packetParser.ParseElementDescription(packet);
          if(Logging.Logger.IsInformationLoggingEnabled)
            Logging.Logger.Log(
              this,
              Logging.LogLevel.Information,
              "Transfer of element " + elementId.ToString() +
              " - " + Description.Elements[elementId].Name + " started.",
              nameof(ReceiveTransferAsync));
          // CompletedCount only advances inside ReceiveElementAsync, and only after an element's
          // last packet.
          await ReceiveElementAsync(Description.Elements[elementId], Streams[elementId], packetParser).ConfigureAwait(false);
          if(Logging.Logger.IsInformationLoggingEnabled)
            Logging.Logger.Log(
              this,
              Logging.LogLevel.Information,
              "Transfer of element " + elementId.ToString() +
              " - " + Description.Elements[elementId].Name + " finished.",
              nameof(ReceiveTransferAsync));
        }

        // wait for the peer to properly goodbye
        await Context.Processor.AddItemAsync(packetParser.CreateGoodbyePacket(Context.OwnStructure)).ConfigureAwait(false);
        if(Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(this, Logging.LogLevel.Information, "Goodbye sent.", nameof(ReceiveTransferAsync));
        // The receiver sends its goodbye first and flushes it before it reads the sender's
        // goodbye. The sender replies only after it has seen this one, so this order avoids both
        // sides waiting on each other.
        await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
        await Context.Processor.WaitForOutgoingCommunicationAsync().ConfigureAwait(false);

        // A timeout or any other failure while reading the peer's goodbye is rethrown as
        // ProtocolException with the cause attached. A ProtocolException passes through the filter
        // unwrapped.
        try
        {
          IEnumerable<IRawPacket> packet = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);
          if (!packetParser.ParseGoodbye(packet))
            throw new ProtocolException("Sending side did not goodbye properly.");
        }
        catch (Exception ex) when (!(ex is ProtocolException))
        {
          throw new ProtocolException("Sending side did not goodbye properly.", ex);
        }
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this,
            Logging.LogLevel.Information,
            "Goodbye received.", 
            nameof(ReceiveTransferAsync));

        // This is bounded by EndingTimeout rather than ReceiveTimeout.
        await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this,
            Logging.LogLevel.Information,
            "Transfer finished.",
            nameof(ReceiveTransferAsync));
      }
      catch(Exception ex)
      {
        var edi = GatherExceptions(ex);

        Logging.Logger.Log(
          this, Logging.LogLevel.Error,
          "An error occured during the transfer stage.",
          edi.SourceException,
          nameof(ReceiveTransferAsync));

        // Rethrowing through the ExceptionDispatchInfo keeps the stack trace of SourceException.
        edi.Throw();
        throw;
      }
      finally
      {
        // dispose / close the streams of the elements
        foreach (KeyValuePair<UInt64, System.IO.Stream> stream in Streams)
          stream.Value.Dispose();
      }
    }

    /// <summary>
    /// Receives the given element asynchronously and writes it to the
    /// given destination.
    /// </summary>
    /// <param name="Element">The to receive.</param>
    /// <param name="Destination">The destination where to write the element to.</param>
    /// <param name="PacketParser">The parser of the element packets.</param>
    protected virtual async Task ReceiveElementAsync(
      ITransferElement Element, System.IO.Stream Destination, MiscellaneousPackets PacketParser)
    {
      // set CurrentElement to the element to be transferred
      CurrentElementId = Element.ID;
      try
      {
        // The last packet of an element is the first one not marked as continued. An element
        // always takes at least one data packet.
        bool continued;
        do
        {
          using (IRawPacket packet = await Context.Processor.GetItemAsync(Context.ReceiveTimeout).ConfigureAwait(false))
          {
            IUnControlledArray data = PacketParser.ParseDataPacket(packet);
            continued = packet.IsContinued();

            // The size limit is enforced only for File elements.
            if (Element.Type == ElementType.File)
            {
              try
              {
                // The check runs before the write, so oversized data never reaches Destination. If
                // the sum overflows UInt64, that is reported as the same ProtocolException.
                if (checked(CurrentCompletedSize + (UInt64)data.Count) > Element.Size)
                  throw new ProtocolException("The element received (" + Element.Name +
                    ") is bigger than what was specified.");
              }
              catch (OverflowException)
              {
                throw new ProtocolException("The element received (" + Element.Name +
                  ") is bigger than what was specified.");
              }
            }

            await Destination.WriteAsync(data.GetUnderlyingArray(), 0, data.Count, Cancel).ConfigureAwait(false);
            // The per-element and overall counters both grow by the bytes actually written.
            Element.CompletedSize += (UInt64)data.Count;
            CompletedSize += (UInt64)data.Count;
          }
        }
        while (continued);

        CompletedCount++;
      }
      finally
      {
        // Destination is closed even if receiving fails. The outer finally disposes every stream
        // again, including ones for elements never received.
        Destination.Close();
      }
    }
  }
}
