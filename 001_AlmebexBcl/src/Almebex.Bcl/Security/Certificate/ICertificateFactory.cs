using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Storage;
using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Security.Certificate
{
	/// <summary>
	/// Interface of an factory creating certificates.
	/// </summary>
	public interface ICertificateFactory
	{
		/// <summary>
		/// Indicates if an given certificate type and algorithm is supported.
		/// </summary>
		bool IsSupported(CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm);

		/// <summary>
		/// Indicates if an given certificate type and algorithm is supported.
		/// </summary>
		bool IsSupported(byte[] Type, byte[] Algorithm);

		/// <summary>
		/// Gets the profiles supported by this factory.
		/// </summary>
		IEnumerable<(CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm)> GetAllSupported();

		/// <summary>
		/// Gets the profiles recommended by this factory.
		/// </summary>
		IEnumerable<(CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm)> GetAllRecommended();

		/// <summary>
		/// Generates an certificate.
		/// </summary>
		ICertificate Generate(string ClientName, DateTime ValidUntil
				, CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm);

		/// <summary>
		/// Loads an certificate from an storage object.
		/// </summary>
		ICertificate Load(StorageObject Object, bool TryLoadPrivate, IStorageContainer Container = null);

		/// <summary>
		/// Parses the certificate from an bytearray, vaidates it and returns it.
		/// </summary>
		ICertificate Parse(byte[] Data);
	}
}
