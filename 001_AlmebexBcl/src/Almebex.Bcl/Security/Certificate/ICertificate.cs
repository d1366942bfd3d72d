using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using System;

namespace Almebex.Bcl.Security.Certificate
{
	/// <summary>
	/// Comparable with other certificates, raw bytes and storage objects. Clear overwrites the held
	/// values before references are dropped.
	/// </summary>
	public interface ICertificate : IEquatable<ICertificate>, IEquatable<byte[]>
		, IEquatable<StorageObject>, IStorageExportable, IClearable
	{
		string ClientName { get; }
		CertificateFlag CertificateType { get; }
		AsymmetricAuthenticationFlag CertificateAlgorithm { get; }
		DateTime ValidUntil { get; }
		int SignatureLength { get; }
		string Signature { get; }
		/// <summary>
		/// Tells whether this instance can sign; see ICertificateProvider.GetSpecificWithSigning.
		/// </summary>
		bool CanSign { get; }

		/// <summary>
		/// Verifies the intactness of the certificate.
		/// </summary>
		bool Verify();

		/// <summary>
		/// Exports the certificate as bytes for sending to other clients.
		/// </summary>
		byte[] ExportBytes();

		/// <summary>
		/// Creates an signer based on the certificates algorithm.
		/// </summary>
		IMessageSigner CreateSigner();

		/// <summary>
		/// Creates an verifier based on the certificates algorithm.
		/// </summary> 
		IMessageVerifier CreateVerifier();
	}
}
