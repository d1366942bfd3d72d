using System;
using System.Threading.Tasks;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.Utility
{
    /// <summary>
    /// Represents a communicator that is used to asynchonously send and receive bytes over a previously established
    /// channel.
    /// </summary>
    public interface ICommunicator : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the communicator is currently connected to another communicator.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets or sets the timeout in milliseconds to wait for packets to be sent to the other communicator;
        /// or <c>-1</c> to wait indefinetly.
        /// </summary>
        int SendTimeout { get; set; }

        /// <summary>
        /// Gets or sets the timeout in milliseconds to wait for packets to be received the other communicator;
        /// or <c>-1</c> to wait indefinetly.
        /// </summary>
        int ReceiveTimeout { get; set; }

        /// <summary>
        /// Gets or sets the speed limit in bytes per second for sending packets to the other communicator; or <c>-1</c>
        /// to disable the speed limit.
        /// </summary>
        int SendSpeedLimit { get; set; }

        /// <summary>
        /// Gets or sets the speed limit in bytes per second for receiving packets from the other communicator; or
        /// <c>-1</c> to disable the speed limit.
        /// </summary>
        int ReceiveSpeedLimit { get; set; }

        /// <summary>
        /// Asynchronously receives a stream of bytes from the other communicator and puts it into a byte array.
        /// </summary>
        /// <returns>The array containing the raw bytes received from the other communicator.</returns>
        Task<byte[]> ReceiveAsync();

        /// <summary>
        /// Asynchronously receives a stream of bytes from the other communicator and puts it into buffer.
        /// </summary>
        /// <param name="ArrayFactory">The <see cref="IArrayFactory"/> used to create the array.</param>
        /// <returns>The buffer containing the raw bytes received from the other communicator.</returns>
        Task<IArray> ReceiveAsync(IArrayFactory ArrayFactory);

        /// <summary>
        /// Asynchronously sends a byte array to the other communicator.
        /// </summary>
        /// <param name="Packet">The byte array containing the raw bytes that are to be sent to the other communicator
        /// .</param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task SendAsync(byte[] Packet);

        /// <summary>
        /// Asynchronously sends a byte array to the other communicator.
        /// </summary>
        /// <param name="Packet">The array containing the raw bytes that are to be sent to the other communicator.
        /// </param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task SendAsync(IArray Packet);

        /// <summary>
        /// Asynchronously closes the connection to the other communicator.
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task InitiateCloseAsync();

        /// <summary>
        /// Aborts the connection to the other communicator.
        /// </summary>
        /// <remarks>It is assumed that the connection was corrupted and that it may have not been established in the
        /// first place.</remarks>
        void AbortConnection();
    }
}
