/*
 * Opens outbound TCP connections. The target is fixed at construction, either from an address or
 * by resolving a host name, and InitiateCommunicationAsync connects a new socket to it and wraps
 * the connected socket in a SocketCommunicator. A failed connect disposes the socket before the
 * exception is rethrown, so the caller receives either a connected communicator or an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Communication.Utility;

namespace Almebex.Bcl.Communication.Initiation
{
    public class Initiator
    {
        public IPAddress RemoteAddress { get; }
        public int Port { get; }

        public Initiator(IPAddress RemoteAddress, int Port)
        {
            this.RemoteAddress = RemoteAddress ?? throw new ArgumentNullException(nameof(RemoteAddress));
            // Port is stored without a range check; an out-of-range value surfaces when the
            // IPEndPoint is built in InitiateCommunicationAsync.
            this.Port = Port;
        }

        public Initiator(string URL, int Port)
        {
            // Resolution runs synchronously in the constructor and can block; exceptions from Dns
            // pass straight to the caller.
            var IPs = Dns.GetHostAddresses(URL);
            if (IPs.Length == 0)
            {
                Logger.Log(
                    this,
                    LogLevel.Error,
                    $"Specified hostname ({URL}) could not be resolved.",
                    ".ctor"
                );
                throw new Exception("Hostname could not be resolved.");
            }
            // Only the first resolved address is kept, and no other address is tried if the
            // connect fails.
            RemoteAddress = IPs[0];
            this.Port = Port;
        }

        public virtual async Task<ICommunicator> InitiateCommunicationAsync()
        {
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(
                    this,
                    LogLevel.Information,
                    $"Attempting to initiate connection towards {RemoteAddress}.",
                    nameof(InitiateCommunicationAsync)
                );
            }
            // The socket's address family is taken from RemoteAddress, so IPv4 and IPv6 targets
            // each get a matching socket.
            var socket = new Socket(RemoteAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Task.Factory.FromAsync turns the Begin/End connect pair into an awaitable task.
                await Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, new IPEndPoint(RemoteAddress, Port), null).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(
                    this,
                    LogLevel.Information,
                    $"Connection initialised towards {RemoteAddress}.",
                    nameof(InitiateCommunicationAsync)
                );
            }
            // On success the socket is handed to the SocketCommunicator, and this class keeps no
            // reference to it.
            return new SocketCommunicator(socket);
        }
    }
}
