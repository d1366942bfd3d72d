namespace Almebex.Bcl.Security.Certificate
{
	/// <summary>
	/// Untrusted is 0, so default(CertificateTrustResult) means explicitly not trusted.
	/// </summary>
	public enum CertificateTrustResult
	{
		/// <summary>
		/// Explicitly not trusted.
		/// </summary>
		Untrusted = 0,

		/// <summary>
		/// No information on certificate.
		/// </summary>
		Unknown = 1,

		/// <summary>
		/// Explicitly trusted.
		/// </summary>
		Trusted = 2
	}
}
