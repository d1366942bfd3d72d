/*
 * Accepts inbound TCP connections. The constructor starts a TcpListener on the given address and
 * port at once, and each GetNextConnectionAsync call awaits one accepted socket and wraps it in a
 * SocketCommunicator.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;

namespace Almebex.Bcl.Communication.Initiation
{
    public class Listener
    {
        protected TcpListener Connection { get; }
        public virtual IPAddress IP { get; }
        public virtual int Port { get; }
        /// <summary>
        /// Polls without blocking; TcpListener.Pending throws once Stop has been called.
        /// </summary>
        public bool IsConnectionAvailable { get { return Connection.Pending(); } }

        public Listener(IPAddress IP, int Port)
        {
            this.IP         = IP ?? throw new ArgumentNullException(nameof(IP));
            this.Port       = Port;
            Connection      = new TcpListener(IP, Port);
            Connection.Start();
        }

        public void Stop() { Connection.Stop(); }

        public virtual async Task<ICommunicator> GetNextConnectionAsync()
        {
            return new SocketCommunicator(await Connection.AcceptSocketAsync().ConfigureAwait(false));
        }
    }
}
