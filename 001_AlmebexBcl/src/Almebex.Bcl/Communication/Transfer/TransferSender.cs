/*
 * Sends each element of a transfer description through the context's processor, then exchanges
 * goodbyes with the peer. SendTransferAsync walks Description.Elements, queues an element
 * description packet for each element that is sent, and lets SendElementAsync stream that
 * element's source as data packets no larger than the payload size. SendElementAsync reads one
 * buffer ahead so it can mark each packet as continued or final, and it updates the progress
 * counters declared in TransferBase. The receiver must send its goodbye first, and every stream in
 * Streams is disposed when the transfer ends, whether it succeeds or fails.
 */
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Almebex.Bcl.Utility.Arrays;
using System.Runtime.CompilerServices;

namespace Almebex.Bcl.Communication.Transfer
{
  /// <summary>
  /// Provides the handling of a transfer on the sender side.
  /// </summary>
  public class TransferSender : TransferBase
  {
    /// <summary>
    /// Creates a new transfer handler with the given parameters.
    /// </summary>
    /// <param name="Context">The communication context to use.</param>
    /// <param name="Description">The description of the elements to transfer.</param>
    /// <param name="Streams">The streams of the elements to be transferred.</param>
    /// <param name="Cancel">The CancellationToken to call at cancellation.</param>
    /// <param name="ArrayFactory">The array factory to use.</param>
    public TransferSender(
      ICommunicationContext Context, ITransferDescription Description,
      IDictionary<UInt64, System.IO.Stream> Streams, CancellationToken Cancel,
      IArrayFactory ArrayFactory
      ) : base(Context, Description, Streams, Cancel, ArrayFactory) { }

    /// <summary>
    /// Sends all elements of the transfer asynchronously.
    /// The elements are read from the attached streams.
    /// Do not call more than once.
    /// </summary>
    public async Task SendTransferAsync()
    {
      if (Logging.Logger.IsInformationLoggingEnabled)
        Logging.Logger.Log(
          this,
          Logging.LogLevel.Information,
          "Sending transfer.",
          nameof(SendTransferAsync));
      try
      {
        MiscellaneousPackets packetCreator = new MiscellaneousPackets(ArrayFactory);
        // The payload part size of the own packet structure sets the read buffer size, so each
        // read fills at most one data packet.
        int BufferSize = Context.OwnStructure.GetSizeOfPart(Protocol.Packets.Structure.KnownPacketParts.Payload);

        foreach (KeyValuePair<UInt64, ITransferElement> element in Description.Elements)
        {
          // This is the same skip rule that TransferBase uses to compute ElementCount, so the
          // receiver's loop ends after exactly the elements sent here. An element with Size 0 and
          // CompletedSize 0 is never announced.
          if (element.Value.Type != ElementType.Folder
            && element.Value.Size != element.Value.CompletedSize) // to allow supporting empty elements
          {
            if (Logging.Logger.IsInformationLoggingEnabled)
              Logging.Logger.Log(
                this,
                Logging.LogLevel.Information,
                "Sending element " + element.Value.ID.ToString() + " - " + element.Value.Name + ".",
                nameof(SendTransferAsync));
            // The description packet goes first because the receiver parses the element id from it
            // before it reads any data packets.
            await Context.Processor.AddItemAsync(packetCreator.CreateElementDescription(element.Value, Context.OwnStructure)).ConfigureAwait(false);
            await SendElementAsync(element.Value, Streams[element.Key], packetCreator, BufferSize).ConfigureAwait(false);

            if (Logging.Logger.IsInformationLoggingEnabled)
              Logging.Logger.Log(
                this,
                Logging.LogLevel.Information,
                "Element " + element.Value.ID.ToString() + " - " + element.Value.Name + " sent.",
                nameof(SendTransferAsync));
          }
        }

        // wait for the peer to goodbye properly
        IEnumerable<IRawPacket> packet = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this, Logging.LogLevel.Information,
            "Goodbye received.",
            nameof(SendTransferAsync));
        // The receiver sends its goodbye before it completes its own outgoing side, so waiting for
        // that goodbye before answering confirms that all data packets were taken.
        if (!packetCreator.ParseGoodbye(packet))
          throw new ProtocolException("Receiving side did not goodbye properly.");
        await Context.Processor.AddItemAsync(packetCreator.CreateGoodbyePacket(Context.OwnStructure)).ConfigureAwait(false);
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this, Logging.LogLevel.Information,
            "Goodbye sent.",
            nameof(SendTransferAsync));
        // The steps run in this order: close outgoing traffic, wait until it has been flushed,
        // then wait up to EndingTimeout for the peer's incoming side to finish.
        await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
        await Context.Processor.WaitForOutgoingCommunicationAsync().ConfigureAwait(false);
        await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this, Logging.LogLevel.Information,
            "Transfer finished.",
            nameof(SendTransferAsync));
      }
      catch (Exception ex)
      {
        // The gathered result supplies the logged SourceException and is rethrown afterwards.
        var edi = GatherExceptions(ex);

        Logging.Logger.Log(
          this, Logging.LogLevel.Error,
          "An error occured during the transfer stage.",
          edi.SourceException,
          nameof(SendTransferAsync));

        edi.Throw();
        throw;
      }
      finally
      {
        // Streams are disposed even if SendElementAsync already closed them, which covers elements
        // that were skipped or never reached.
        foreach (KeyValuePair<UInt64, System.IO.Stream> stream in Streams)
          stream.Value.Dispose();
      }

    }

    /// <summary>
    /// Sends the given element asynchronously.
    /// </summary>
    /// <param name="Element">The element to send.</param>
    /// <param name="Source">The stream to read the element from.</param>
    /// <param name="PacketCreator">The packet creator to use.</param>
    /// <param name="BufferSize">The buffer size to use.</param>
    protected virtual async Task SendElementAsync(
      ITransferElement Element, System.IO.Stream Source, MiscellaneousPackets PacketCreator, int BufferSize)
    {
      // set CurrentElement to the element to be transferred
      CurrentElementId = Element.ID;

      try
      {
        // Read-ahead example with BufferSize 1000 and a 2500-byte file: the reads return 1000,
        // 1000, 500 and 0. The packets then go out as 1000 continued, 1000 continued and 500
        // final.
        IArray buffer = ArrayFactory.CreateNew(BufferSize);
        int readToBuffer = await Source.ReadAsync(buffer.GetUnderlyingArray(), 0, buffer.Count, Cancel).ConfigureAwait(false);
        do
        {
          // ReadAsync may return fewer bytes than requested, and after the last read it returns 0.
          // The buffer is trimmed so that the packet carries only the bytes that were read.
          if (readToBuffer != buffer.Count)
            buffer.Resize(readToBuffer);

          IArray data = buffer;
          // allocate new buffers to ensure differently sized packets
          buffer = ArrayFactory.CreateNew(BufferSize);
          readToBuffer = await Source.ReadAsync(buffer.GetUnderlyingArray(), 0, buffer.Count, Cancel).ConfigureAwait(false);
          
          // Only File elements are checked against their declared Size. Other non-folder types are
          // streamed without a size limit.
          if (Element.Type == ElementType.File)
          {
            try
            {
              // The checked addition turns UInt64 overflow into an OverflowException. The catch
              // below reports that case with the same ProtocolException as an oversized stream.
              if (checked(Element.CompletedSize + (UInt64)data.Count) > Element.Size)
              {
                Logging.Logger.Log(
                  this, Logging.LogLevel.Error,
                  "The stream of the element (" + Element.ID.ToString() + " - " +
                  Element.Name + ") is bigger than what was specified.",
                  nameof(SendElementAsync));

                throw new ProtocolException(
                  "The stream of the element (" + Element.ID.ToString() + " - " +
                  Element.Name + ") is bigger than what was specified.");
              }
            }
            catch(OverflowException)
            {
              Logging.Logger.Log(
                this, Logging.LogLevel.Error,
                "The stream of the element (" + Element.ID.ToString() + " - " +
                Element.Name + ") is bigger than what was specified.",
                nameof(SendElementAsync));

              throw new ProtocolException(
                "The stream of the element (" + Element.ID.ToString() + " - " +
                Element.Name + ") is bigger than what was specified.");
            }
          }

          // A positive look-ahead read means more data follows, so the packet is flagged as
          // continued. A zero read makes this the final packet of the element.
          if (readToBuffer > 0)
            await Context.Processor.AddItemAsync(PacketCreator.CreateDataPacket(data, true, Context.OwnStructure)).ConfigureAwait(false);
          else
          {
            // No further packet will use the empty look-ahead buffer, so it is released here.
            buffer.Dispose();
            await Context.Processor.AddItemAsync(PacketCreator.CreateDataPacket(data, false, Context.OwnStructure)).ConfigureAwait(false);
          }

          // CurrentCompletedSize reads Element.CompletedSize through Description, so the
          // per-element progress and the overall progress advance together after each queued
          // packet.
          Element.CompletedSize += (UInt64)data.Count;
          CompletedSize += (UInt64)data.Count;
        }
        while (readToBuffer > 0);

        // element is sent completly
        CompletedCount++;
      }
      finally
      {
        // The source is closed right after its element, so its handle is not kept open while later
        // elements are sent.
        Source.Close();
      }
    }
  }
}
