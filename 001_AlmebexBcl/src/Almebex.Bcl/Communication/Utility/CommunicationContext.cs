/*
 * Bundles what a communication session needs: the packet processor, the transport, the packet
 * structures and sequence counters for each side, three timeouts and a cancellation token. The
 * main constructor rejects null for every reference part. The other two build a successor context
 * that keeps the old transport, timeouts and token while it swaps in a new processor and new
 * structures, and optionally new sequence providers. Timeouts of zero or below are stored as -1.
 */
using System;
using System.Threading;

using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;

namespace Almebex.Bcl.Communication.Utility
{
	public class CommunicationContext : ICommunicationContext
	{
		public ICommunicationProcessor<IRawPacket> Processor { get; }

		public ICommunicator Communicator { get; }

		public IPacketStructure OwnStructure { get; }

		public IPacketStructure OtherStructure { get; }

		public ISequenceProvider OwnSequence { get; }

		public ISequenceProvider OtherSequence { get; }

		public int ReceiveTimeout { get => receiveTimeout; set => receiveTimeout = value > 0 ? value : -1; }

		public int SendTimeout { get => sendTimeout; set => sendTimeout = value > 0 ? value : -1; }

		public int EndingTimeout { get => endingTimeout; set => endingTimeout = value > 0 ? value : -1; }

		public CancellationToken Cancel { get; }

		private int sendTimeout;
		private int receiveTimeout;
		private int endingTimeout;

		public CommunicationContext(ICommunicationProcessor<IRawPacket> Processor, ICommunicator Communicator,
			IPacketStructure OwnStructure, IPacketStructure OtherStructure,
			ISequenceProvider OwnSequence, ISequenceProvider OtherSequence,
			int SendTimeout, int ReceiveTimeout, int EndingTimeout, CancellationToken Cancel)
		{
			this.Processor = Processor ?? throw new ArgumentNullException(nameof(Processor));

			this.Communicator = Communicator ?? throw new ArgumentNullException(nameof(Communicator));

			this.OwnStructure = OwnStructure ?? throw new ArgumentNullException(nameof(OwnStructure));
			this.OtherStructure = OtherStructure ?? throw new ArgumentNullException(nameof(OtherStructure));

			this.OwnSequence = OwnSequence ?? throw new ArgumentNullException(nameof(OwnSequence));
			this.OtherSequence = OtherSequence ?? throw new ArgumentNullException(nameof(OtherSequence));

			this.SendTimeout = SendTimeout;
			this.ReceiveTimeout = ReceiveTimeout;
			this.EndingTimeout = EndingTimeout;

			this.Cancel = Cancel;
		}

		/// <summary>
		/// Keeps the old sequence providers, so numbering continues across the switch to the new
		/// processor and structures. A missing old timeout falls back to -1.
		/// </summary>
		public CommunicationContext(ICommunicationContext OldContext, ICommunicationProcessor<IRawPacket> NewProcessor,
			IPacketStructure NewOwnStructure, IPacketStructure NewOtherStructure)
			: this(NewProcessor, OldContext?.Communicator, NewOwnStructure, NewOtherStructure, OldContext?.OwnSequence, OldContext?.OtherSequence,
				  OldContext?.SendTimeout ?? -1, OldContext?.ReceiveTimeout ?? -1, OldContext?.EndingTimeout ?? -1, OldContext.Cancel)
		{ }

		/// <summary>
		/// Works like the previous constructor but replaces both sequence providers, so counting
		/// continues from whatever the new providers hold.
		/// </summary>
		public CommunicationContext(ICommunicationContext OldContext, ICommunicationProcessor<IRawPacket> NewProcessor,
			IPacketStructure NewOwnStructure, IPacketStructure NewOtherStructure, ISequenceProvider NewOwnSequence, ISequenceProvider NewOtherSequence)
			: this(NewProcessor, OldContext?.Communicator, NewOwnStructure, NewOtherStructure, NewOwnSequence, NewOtherSequence,
				  OldContext?.SendTimeout ?? -1, OldContext?.ReceiveTimeout ?? -1, OldContext?.EndingTimeout ?? -1, OldContext.Cancel)
		{ }
	}
}
