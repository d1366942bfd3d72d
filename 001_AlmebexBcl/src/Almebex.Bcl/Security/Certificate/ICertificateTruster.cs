/*
 * Asynchronously rates a certificate as Untrusted, Unknown or Trusted.
 */
using System.Threading.Tasks;

namespace Almebex.Bcl.Security.Certificate
{
	public interface ICertificateTruster
	{
		Task<CertificateTrustResult> IsTrustedAsync(ICertificate Certificate);
	}
}
