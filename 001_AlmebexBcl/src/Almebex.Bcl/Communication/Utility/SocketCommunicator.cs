using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;


namespace Almebex.Bcl.Communication.Utility
{
  /// <summary>
  /// Provides a communicator using Tcp-Sockets as transport.
  /// </summary>
  public class SocketCommunicator : AbstractCommunicator
  {
    /// <summary>
    /// Gets the underlying socket connection.
    /// </summary>
    protected Socket Connection { get; }
    /// <summary>
    /// Gets the connection state.
    /// </summary>
    public override bool IsConnected
    {
      // Socket.Connected reflects the state as of the last socket operation, not a live probe.
      get { return Connection.Connected; }
    }
    /// <summary>
    /// Creates a new communicator using the specified socket connection.
    /// </summary>
    /// <param name="Connection">The socket connection.</param>
    public SocketCommunicator(Socket Connection) : this(Connection, -1, -1) { }

    /// <summary>
    /// Creates a new communicator using the specified socket connection.
    /// </summary>
    /// <param name="Connection">The socket connection.</param>
    /// <param name="SendTimeout">The timeout in ms when to stop sending. -1 means infinite.</param>
    /// <param name="ReceiveTimeout">The timeout in ms when to stop receiving. -1 means infinite.</param>
    public SocketCommunicator(Socket Connection, int SendTimeout, int ReceiveTimeout) : base(SendTimeout, ReceiveTimeout)
    {
      if (Connection == null)
        throw new ArgumentNullException(nameof(Connection));
      this.Connection = Connection;

      if (Logging.Logger.IsInformationLoggingEnabled)
        Logging.Logger.Log(
          this,
          Logging.LogLevel.Information,
          "Communicator initialised between " + Connection.RemoteEndPoint?.ToString() +
          " and " + Connection.LocalEndPoint?.ToString() + ".",
          ".ctor");
    }

    /// <summary>
    /// Receives a raw packet asynchronously.
    /// </summary>
    /// <param name="ArrayFactory">The object used to create buffer arrays.</param>
    /// <returns>The received packet.</returns>
    /// <remarks>You have to dispose the received object after you do not
    /// need it anymore.</remarks>
    protected override async Task<IArray> ReceivePacketAsync(IArrayFactory ArrayFactory)
    {
      try
      {
        int colected;

        // get length
        byte[] lengthBuffer = new byte[EndianSafeBitConverter.GetUShortLength()];
        // Packets are framed as a ushort length prefix followed by that many bytes. A read may
        // return fewer bytes than requested, so both parts are read in a loop.
        Int32 remaining = lengthBuffer.Length;
        Int32 position = 0;
        colected = 0;
        while (position < lengthBuffer.Length)
        {
          colected = await Task.Factory.FromAsync(
            (byte[] bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginReceive(bf, Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndReceive,
            lengthBuffer, position, remaining, null)
            .ConfigureAwait(false);
          position += colected;
          remaining -= colected;
          // A read of 0 bytes means the peer shut down its sending side. Without this check the
          // loop would spin forever.
          if (colected == 0)
            throw new ConnectionClosedException("The connection was closed by the other side.");
        }
        // create a new array for receiving the data
        position = 0;
        // The buffer is sized exactly from the prefix. A length of 0 gives an empty buffer and
        // skips the data loop.
        IArray buffer = ArrayFactory.CreateNew(EndianSafeBitConverter.GetUShort(lengthBuffer));
        remaining = buffer.Count;

        colected = 0;
        while (position < buffer.Count)
        {
          colected = await Task.Factory.FromAsync(
            (IArray bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginReceive(bf.GetUnderlyingArray(), Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndReceive,
            buffer, position, remaining, null)
            .ConfigureAwait(false);

          position += colected;
          remaining -= colected;
          if (colected == 0)
            throw new ConnectionClosedException("The connection was closed by the other side.");
        }

        return buffer;
      }
      catch(ConnectionClosedException)
      {
        // A close is rethrown unwrapped so callers can tell it apart from other failures, which
        // become CommunicationException.
        throw;
      }
      catch(Exception ex)
      {
        throw new CommunicationException(ex.Message, ex);
      }
    }

    /// <summary>
    /// Receives a raw packet asynchronously.
    /// </summary>
    /// <param name="CurrentSpeedLimit">The current speed limit set for this connection.</param>
    /// <param name="ArrayFactory">The object used to create buffer arrays.</param>
    /// <returns>The received packet.</returns>
    /// <remarks>You have to dispose the received object after you do not
    /// need it anymore.</remarks>
    protected override async Task<IArray> ReceivePacketAsync(int CurrentSpeedLimit, IArrayFactory ArrayFactory)
    {
      try
      {
        int colected;

        // get length
        byte[] lengthBuffer = new byte[EndianSafeBitConverter.GetUShortLength()];
        Int32 remaining = lengthBuffer.Length;
        Int32 position = 0;
        while (position < lengthBuffer.Length)
        {
          colected = await Task.Factory.FromAsync(
            (byte[] bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginReceive(bf, Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndReceive,
            lengthBuffer, position, remaining, null)
            .ConfigureAwait(false);
          position += colected;
          remaining -= colected;
          if (colected == 0)
            throw new ConnectionClosedException("The connection was closed by the other side.");
        }
        // create a new array for receiving the data
        position = 0;
        IArray buffer = ArrayFactory.CreateNew(EndianSafeBitConverter.GetUShort(lengthBuffer));
        remaining = buffer.Count;

        colected = 0;
        // Each read is capped at a quarter of the speed limit, and Delay runs after every chunk to
        // throttle. Example: limit 4000 gives chunks of at most 1000 bytes.
        int maxReceiveSize = Math.Min(CurrentSpeedLimit / 4, buffer.Count);
        while (position < buffer.Count)
        {
          colected = await Task.Factory.FromAsync(
            (IArray bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginReceive(bf.GetUnderlyingArray(), Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndReceive,
            buffer, position, maxReceiveSize, null)
            .ConfigureAwait(false);

          position += colected;
          remaining -= colected;
          // Shrinks the final request to what is left. Example: a 2500-byte packet with 1000-byte
          // chunks reads 1000, 1000, then 500.
          maxReceiveSize = Math.Min(maxReceiveSize, remaining);
          if (colected == 0)
            throw new ConnectionClosedException("The connection was closed by the other side.");

          await Delay(colected, CurrentSpeedLimit, true)
            .ConfigureAwait(false);
        }

        return buffer;
      }
      catch (ConnectionClosedException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new CommunicationException(ex.Message, ex);
      }
    }

    /// <summary>
    /// Sends the given raw data asynchronously.
    /// </summary>
    /// <param name="Data">The raw data to send.</param>
    protected override async Task SendPacketAsync(IArray Data)
    {
      try
      {
        // Payloads over 65535 bytes overflow the ushort cast and throw. The catch below wraps that
        // in CommunicationException.
        byte[] header = EndianSafeBitConverter.GetBytes(checked((ushort)Data.Count));
        int position = 0;
        int remaining = header.Length;
        int send;
        while (position < header.Length)
        {
          // BeginSend may accept fewer bytes than requested, so the header and the data are each
          // sent in a loop.
          send = await Task.Factory.FromAsync(
            (byte[] bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginSend(bf, Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndSend,
            header, position, remaining, null)
            .ConfigureAwait(false);
          position += send;
          remaining -= send;
        }

        position = 0;
        remaining = Data.Count;
        send = 0;
        while (position < Data.Count)
        {
          send = await Task.Factory.FromAsync(
            (IArray bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginSend(bf.GetUnderlyingArray(), Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndSend,
            Data, position, remaining, null)
            .ConfigureAwait(false);

          position += send;
          remaining -= send;
        }
        // Data is disposed only after a complete send, so callers must not use it afterwards. When
        // an exception is thrown, it is left as is.
        Data.Dispose();
      }
      catch(Exception ex)
      {
        throw new CommunicationException(ex.Message, ex);
      }
    }

    /// <summary>
    /// Sends the given raw data asynchronously.
    /// </summary>
    /// <param name="Data">The raw data to send.</param>
    /// <param name="CurrentSpeedLimit">The current speed limit set for this connection.</param>
    protected override async Task SendPacketAsync(IArray Data, Int32 CurrentSpeedLimit)
    {
      // The header is built outside the try, so an oversized packet throws OverflowException
      // directly rather than CommunicationException.
      byte[] header = EndianSafeBitConverter.GetBytes(checked((ushort)Data.Count));
      try
      {
        int position = 0;
        int remaining = header.Length;
        int send;
        while (position < header.Length)
        {
          send = await Task.Factory.FromAsync(
            (byte[] bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginSend(bf, Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndSend,
            header, position, remaining, null)
            .ConfigureAwait(false);
          position += send;
          remaining -= send;
        }

        position = 0;
        remaining = Data.Count;
        send = 0;
        // Same quarter-of-limit chunking as the throttled receive, with Delay after each chunk.
        int maxSendSize = Math.Min(CurrentSpeedLimit / 4, remaining);
        while (position < Data.Count)
        {
          send = await Task.Factory.FromAsync(
            (IArray bf, int Index, int Amount, AsyncCallback Callback, Object State) =>
              Connection.BeginSend(bf.GetUnderlyingArray(), Index, Amount, SocketFlags.None, Callback, State),
            Connection.EndSend,
            Data, position, maxSendSize, null)
            .ConfigureAwait(false);

          position += send;
          remaining -= send;
          maxSendSize = Math.Min(maxSendSize, remaining);

          await Delay(send, CurrentSpeedLimit, false)
            .ConfigureAwait(false);
        }
        Data.Dispose();
      }
      catch (Exception ex)
      {
        throw new CommunicationException(ex.Message, ex);
      }
    }

    /// <summary>
    /// Starts the closing process at the transport level.
    /// </summary>
    public override Task InitiateCloseAsync()
    {
      try
      {
        // Only the outgoing direction is shut down, so this side can still receive. The peer's
        // next read returns 0 bytes.
        Connection.Shutdown(SocketShutdown.Send);
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this,
            Logging.LogLevel.Information,
            "Outgoing communication closed.",
            nameof(InitiateCloseAsync));
      }
      catch (ObjectDisposedException)
      {
        if (Logging.Logger.IsInformationLoggingEnabled)
          Logging.Logger.Log(
            this,
            Logging.LogLevel.Information,
            "Outgoing communication was attempted to be closed, but the socket is already disposed.",
            nameof(InitiateCloseAsync));
      }
      return Task.CompletedTask;
    }
    /// <summary>
    /// Aborts the communication at the transport level.
    /// </summary>
    protected override void Abort()
    {
      string from, to;
      try
      {
        // The endpoints are read before Close, because after closing they can no longer be
        // queried.
        from = Connection.RemoteEndPoint?.ToString();
        to = Connection.LocalEndPoint?.ToString();
      }
      catch (SocketException) // the other side already closed the connection
      {
        from = to = "(disconnected)";
      }
      Connection.Close();
      if (Logging.Logger.IsInformationLoggingEnabled)
        Logging.Logger.Log(
          this,
          Logging.LogLevel.Information,
          "Network communication between " + from +
          " and " + to + " closed.",
          nameof(Abort));
    }
    /// <summary>
    /// Releases all unmanaged resources.
    /// </summary>
    /// <param name="Disposing">The state of the disposing.</param>
    protected override void Dispose(Boolean Disposing)
    {
      // The socket is disposed only on an explicit dispose that has not happened yet. base.Dispose
      // runs in every case.
      if (!IsDisposed & Disposing)
      {
        Connection.Dispose();
      }
      base.Dispose(Disposing);
    }
  }
}
