/*
 * Supplies certificates: all of them, those able to sign, or the signing counterpart of a given
 * certificate.
 */
using System.Collections;
using System.Collections.Generic;

namespace Almebex.Bcl.Security.Certificate
{
	public interface ICertificateProvider
	{
		IEnumerable<ICertificate> GetCertificates();
		IEnumerable<ICertificate> GetCertificatesWithSinging();
		ICertificate GetSpecificWithSigning(ICertificate Certificate);
	}
}
