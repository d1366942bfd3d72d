namespace Almebex.Bcl.HighLevel.Transfer
{
	/// <summary>
	/// Stages of a transfer. The numeric values are explicit, so keep them stable wherever a stage
	/// is stored or sent. Faulted, Cancelled, Completed and Refused come after Transfer.
	/// </summary>
	public enum TransferStage
	{
		/// <summary>
		/// Unused stage. Should never be seen by the client.
		/// </summary>
		Created = 0,

		/// <summary>
		/// The sender has initiated a connection and is waiting for the otherside to respond.
		/// </summary>
		Initiated = 1,

		/// <summary>
		/// Handshake
		/// </summary>
		Handshake = 2,

		/// <summary>
		/// Waiting for the local setup to be done.
		/// </summary>
		HandshakeWaitingForThisSide = 3,

		/// <summary>
		/// Waiting for handshake completition on the otherside.
		/// </summary>
		HandshakeWaitingForOtherSide = 4,

		/// <summary>
		/// The other side does not trust our certificate.
		/// </summary>
		CertificateNotTrustedByOtherSide = 5,

		/// <summary>
		/// The certificate provided was not trusted by us.
		/// </summary>
		CertificateNotTrusted = 6,

		/// <summary>
		/// Key negotiation
		/// </summary>
		KeyNegotiation = 7,

		/// <summary>
		/// Key exchange
		/// </summary>
		KeyExchange = 8,

		/// <summary>
		/// Feature negotiation.
		/// </summary>
		FeatureNegotiation = 9,

		/// <summary>
		/// Transfer pre negotiation waiting for this side to prepare.
		/// </summary>
		WaitingForApproval = 10,

		/// <summary>
		/// Waiting for other side to prepare.
		/// </summary>
		WaitingForOtherSideApproval = 11,

		/// <summary>
		/// Transfer stage.
		/// </summary>
		Transfer = 12,

		/// <summary>
		/// A error occured and the transfer was aborted.
		/// </summary>
		Faulted = 13,

		/// <summary>
		/// The transfer was cancelled.
		/// </summary>
		Cancelled = 14,

		/// <summary>
		/// The transfer has been completed.
		/// </summary>
		Completed = 15,

		/// <summary>
		/// A remote client refused the connection.
		/// </summary>
		Refused = 16
	}
}
