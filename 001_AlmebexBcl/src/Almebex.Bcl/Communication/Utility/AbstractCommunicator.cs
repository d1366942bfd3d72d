/*
 * Wraps a transport's packet send and receive in timeouts and optional rate limiting, and leaves
 * the actual transfer to subclasses through the four abstract packet methods. The public
 * ReceiveAsync and SendAsync read the current speed limit once, pick the limited or unlimited
 * abstract overload, and race that task against Task.Delay of the timeout. Rate-limited
 * implementations are expected to call Delay after each chunk, which uses the per-direction
 * stopwatch and running delay balance to decide how long to wait. Timeout and limit values of zero
 * or below are stored as -1, meaning none.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Almebex.Bcl.Logging;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.Utility
{
	public abstract class AbstractCommunicator : ICommunicator
	{
		public abstract bool IsConnected { get; }

		/// <summary>
		/// Task.Delay(-1) waits forever, so a stored -1 turns the timeout race in SendAsync and
		/// ReceiveAsync into a plain wait for the packet task.
		/// </summary>
		public int SendTimeout { get => sendTimeout; set => sendTimeout = value > 0 ? value : -1; }

		public int ReceiveTimeout { get => receiveTimeout; set => receiveTimeout = value > 0 ? value : -1; }

		public int SendSpeedLimit
		{
			get => sendSpeedLimit;
			set
			{
				if (value > 0)
				{
					sendSpeedLimit = value;
					// The stopwatch starts only once a positive limit is set, and it keeps running
					// if the limit is later cleared to -1.
					SendTimer.Start();
				}
				else
				{
					sendSpeedLimit = -1;
				}
			}
		}

		public int ReceiveSpeedLimit
		{
			get => receiveSpeedLimit;
			set
			{
				if (value > 0)
				{
					receiveSpeedLimit = value;
					ReceiveTimer.Start();
				}
				else
				{
					receiveSpeedLimit = -1;
				}
			}
		}

		protected double CurrentSendDelay { get; set; }

		protected double CurrentReceiveDelay { get; set; }

		protected Stopwatch SendTimer { get; }

		protected Stopwatch ReceiveTimer { get; }

		protected bool IsDisposed { get; private set; }

		private int sendTimeout;
		private int receiveTimeout;

		private int sendSpeedLimit;
		private int receiveSpeedLimit;

		protected AbstractCommunicator() : this(-1, -1)
		{ }

		protected AbstractCommunicator(int SendTimeout, int ReceiveTimeout)
		{
			this.SendTimeout = SendTimeout;
			this.ReceiveTimeout = ReceiveTimeout;

			SendTimer = new Stopwatch();
			ReceiveTimer = new Stopwatch();

			ReceiveSpeedLimit = -1;
			SendSpeedLimit = -1;
		}

		public virtual async Task<byte[]> ReceiveAsync()
		{
			// The non-pooled factory lets the raw array be handed back to the caller after the
			// wrapper is disposed.
			IArray array = await ReceiveAsync(new NonPooledArrayFactory());
			byte[] data = array.GetUnderlyingArray();
			array.Dispose();

			return data;
		}

		public virtual async Task<IArray> ReceiveAsync(IArrayFactory ArrayFactory)
		{
			int currentSpeedLimit = ReceiveSpeedLimit;

			Task<IArray> task = currentSpeedLimit == -1 ? ReceivePacketAsync(ArrayFactory) : ReceivePacketAsync(currentSpeedLimit, ArrayFactory);

			// WhenAny does not cancel the packet task, so on timeout that task may still be
			// pending. Awaiting the winning task again surfaces its result or its exception.
			if (await Task.WhenAny(task, Task.Delay(ReceiveTimeout)).ConfigureAwait(false) == task)
			{
				return await task.ConfigureAwait(false);
			}
			else
			{
				throw new TimeoutException("Asynchronous receive operation timed out.");
			}
		}

		public virtual Task SendAsync(byte[] Packet)
		{
			return SendAsync((NonPooledArray)Packet);
		}

		public virtual async Task SendAsync(IArray Packet)
		{
			int currentSpeedLimit = SendSpeedLimit;

			Task task = currentSpeedLimit == -1 ? SendPacketAsync(Packet) : SendPacketAsync(Packet, currentSpeedLimit);

			if (await Task.WhenAny(task, Task.Delay(SendTimeout)).ConfigureAwait(false) == task)
			{
				await task.ConfigureAwait(false);
			}
			else
			{
				throw new TimeoutException("Asynchronous send operation timed out.");
			}
		}

		protected abstract Task<IArray> ReceivePacketAsync(IArrayFactory ArrayFactory);

		protected abstract Task<IArray> ReceivePacketAsync(int CurrentSpeedLimit, IArrayFactory ArrayFactory);

		protected abstract Task SendPacketAsync(IArray Data);

		protected abstract Task SendPacketAsync(IArray Data, int CurrentSpeedLimit);

		/// <summary>
		/// Keeps a running balance in milliseconds: the time the chunk is allowed at the limit
		/// minus the time that actually passed since the previous call. Example: 500 units at a
		/// limit of 10000 per second allows 50 ms, and if 20 ms elapsed the balance grows by 30, so
		/// a 30 ms wait is returned. Waits are capped at 250 ms, and a surplus is kept only down to
		/// -100, so a fast stretch cannot build up unlimited credit.
		/// </summary>
		protected Task Delay(int Communicated, int CurrentSpeedLimit, bool IsReceiving)
		{
			double elapsed = IsReceiving ? ReceiveTimer.Elapsed.TotalMilliseconds : SendTimer.Elapsed.TotalMilliseconds;

			if (IsReceiving)
			{
				// Restarting here makes the next call's elapsed time include any wait returned
				// now, and that elapsed time pays the balance back down.
				ReceiveTimer.Restart();

				CurrentReceiveDelay += 1000d * Communicated / CurrentSpeedLimit - elapsed;

				if (CurrentReceiveDelay > 0)
				{
					if (CurrentReceiveDelay > 250)
					{
						CurrentReceiveDelay = 250;
					}

					return Task.Delay((int) CurrentReceiveDelay);
				}

				if (CurrentReceiveDelay < -100)
				{
					CurrentReceiveDelay = -100;
				}
			}
			else
			{
				SendTimer.Restart();

				CurrentSendDelay += 1000d * Communicated / CurrentSpeedLimit - elapsed;

				if (CurrentSendDelay > 0)
				{
					if (CurrentSendDelay > 250)
					{
						CurrentSendDelay = 250;
					}

					return Task.Delay((int) CurrentSendDelay);
				}

				if (CurrentSendDelay < -100)
				{
					CurrentSendDelay = -100;
				}
			}

			return Task.CompletedTask;
		}

		public abstract Task InitiateCloseAsync();

		/// <summary>
		/// A disposed transport during abort is logged and ignored, so calling this on a connection
		/// that is already closed does not throw.
		/// </summary>
		public void AbortConnection()
		{
			try
			{
				SendTimer.Stop();
				ReceiveTimer.Stop();

				Abort();
			}
			catch (ObjectDisposedException)
			{
				if (Logger.IsInformationLoggingEnabled)
				{
					Logger.Log(this, LogLevel.Information, "Communication was attempted to be closed, but the socket is already disposed.");
				}
			}
		}

		protected abstract void Abort();

		protected virtual void Dispose(bool Disposing)
		{
			if (!IsDisposed)
			{
				if (Disposing)
				{
					SendTimer.Stop();
					ReceiveTimer.Stop();
				}

				IsDisposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
