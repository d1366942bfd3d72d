using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Certificate
{
	/// <summary>
	/// The certificate factory for the first implementation of certificates for the Almebex protocol.
	/// </summary>
	[DebuggerDisplay("Almebex Certificate Factory")]
	public class AlmebexCertificateFactory
		:
		ICertificateFactory
	{
		/// <summary>
		/// The factory in use for asymmetric authenticators.
		/// </summary>
		protected IAsymmetricAuthenticatorFactory AsymmetricAuthenticatorFactory { get; }

		/// <summary>
		/// Initializes an instance of this factory.
		/// </summary>
		public AlmebexCertificateFactory()
			: this(new AsymmetricAuthenticatorFactory(new NonPooledArrayFactory()))
			{ }
		/// <summary>
		/// Initializes an instance of this factory.
		/// </summary>
		/// <param name="AsymmetricAuthenticatorFactory">The factory to use for asymmetric authenticators.</param>
		/// <exception cref="ArgumentNullException"><paramref name="AsymmetricAuthenticatorFactory"/> is null.</exception>
		public AlmebexCertificateFactory(IAsymmetricAuthenticatorFactory AsymmetricAuthenticatorFactory)
		{
			if (AsymmetricAuthenticatorFactory == null)
				throw new ArgumentNullException(nameof(AsymmetricAuthenticatorFactory));

			this.AsymmetricAuthenticatorFactory = AsymmetricAuthenticatorFactory;
		}

		/// <summary>
		/// Returns whether the provided algorithm is supported.
		/// </summary>
		/// <param name="Type">The type to verify.</param>
		/// <param name="Algorithm">The algorithm to verify.</param>
		/// <returns>Whether the provided algorithm is supported.</returns>
		public bool IsSupported(CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm)
			=>
				CertificateFlag.Almebex.Equals(Type) &&
				AsymmetricAuthenticatorFactory.IsSupported(Algorithm)
				;

		/// <summary>
		/// Returns whether the provided algorithm is supported.
		/// </summary>
		/// <param name="Type">The type to verify.</param>
		/// <param name="Algorithm">The algorithm to verify.</param>
		/// <returns>Whether the provided algorithm is supported.</returns>
		public bool IsSupported(byte[] Type, byte[] Algorithm)
			=>
				CertificateFlag.Almebex.Equals(Type) &&
				AsymmetricAuthenticatorFactory.IsSupported(Algorithm)
				;

		/// <summary>
		/// Gets all supported algorithms.
		/// </summary>
		/// <returns>All supported algorithms.</returns>
		public virtual IEnumerable<(CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm)> GetAllSupported()
			=>
			AsymmetricAuthenticatorFactory.GetAllSupported().Select(x => (CertificateFlag.Almebex, x)).ToArray()
			;

		/// <summary>
		/// Gets all recommended algorithms.
		/// </summary>
		/// <returns>All recommended algorithms.</returns>
		public virtual IEnumerable<(CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm)> GetAllRecommended()
			=>
			AsymmetricAuthenticatorFactory.GetAllRecommended().Select(x => (CertificateFlag.Almebex, x)).ToArray()
			;

		/// <summary>
		/// Generates a certificate for the provided data.
		/// </summary>
		/// <param name="ClientName">The name of the client we are creating a certificate for.</param>
		/// <param name="ValidUntil">The date to which the certificate is valid.</param>
		/// <param name="Type">The type of certificate to create.</param>
		/// <param name="Algorithm">The algorithm to use when creating the certificate.</param>
		/// <returns>The generated certificate.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="ClientName"/> or <paramref name="Type"/> or <paramref name="Algorithm"/> is null.</exception>
		/// <exception cref="NotSupportedException">The algorithm is not supported.</exception>
		public virtual ICertificate Generate(string ClientName, DateTime ValidUntil, CertificateFlag Type, AsymmetricAuthenticationFlag Algorithm)
		{
			if (ClientName == null)
				throw new ArgumentNullException(nameof(ClientName));
			if (Type == null)
				throw new ArgumentNullException(nameof(Type));
			if (Algorithm == null)
				throw new ArgumentNullException(nameof(Algorithm));
			if (!IsSupported(Type, Algorithm))
				throw new NotSupportedException("The provided type and algorithm were not supported.");

			var Key = AsymmetricAuthenticatorFactory.GenerateKeyFor(Algorithm);

			// Only freshly generated certificates are initialized here. Load and Parse use the
			// constructor that takes a stored signature and never call Initialize.
			var Ret = new AlmebexCertificate(ClientName, ValidUntil, Algorithm, Key, AsymmetricAuthenticatorFactory);
			Ret.Initialize();
			return Ret;
		}
		/// <summary>
		/// Loads a certificate from storage.
		/// </summary>
		/// <param name="Object">The object in storage containing the certificate data.</param>
		/// <param name="TryLoadPrivate">Whether to try and load private information from the certificate.</param>
		/// <param name="Container">The storage container to use for keys.</param>
		/// <returns>The certificate loaded from storage.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Object"/> is null.</exception>
		/// <exception cref="NotSupportedException">The algorithm in the certificate is not supported.</exception>
		/// <exception cref="ArgumentException">The provided <paramref name="Object"/> did not contain key data -OR- The certificate in the storage was not supported.</exception>
		public virtual ICertificate Load(StorageObject Object, bool TryLoadPrivate, IStorageContainer Container = null)
		{
			if (Object == null)
				throw new ArgumentNullException(nameof(Object));

			// Storage entries are looked up by fixed names: CertificateType, CertificateAlgorithm,
			// ClientName, ValidUntil and Signature. The key is stored separately as the single
			// child object.
			if (!CertificateFlag.Almebex.Equals(Object.Entries["CertificateType"].GetValue()))
				throw new ArgumentException("The certificate in the storage was not supported.");
			// The stored algorithm bytes are matched against the authenticator factory's supported
			// flags. An algorithm removed from that list makes certificates stored with it
			// unloadable.
			var Alg = AsymmetricAuthenticatorFactory.GetAllSupported().SingleOrDefault(x => x.Equals(Object.Entries["CertificateAlgorithm"].GetValue()));
			if (Alg is null)
				throw new NotSupportedException("The algorithm used in the certificate is not supported.");

			var ClientName = EndianSafeBitConverter.GetString(Object.Entries["ClientName"].GetValue());
			// ValidUntil is stored as invariant-culture text in yyyy-MM-dd form, so the time of
			// day is lost and the loaded value is at midnight. A string in any other form throws
			// FormatException.
			var ValidUntil = DateTime.ParseExact(EndianSafeBitConverter.GetString(Object.Entries["ValidUntil"].GetValue()), "yyyy-MM-dd", CultureInfo.InvariantCulture);
			var Sig = EndianSafeBitConverter.EncodeBase64(Object.Entries["Signature"].GetValue());
			// SingleOrDefault throws InvalidOperationException when there is more than one child,
			// and returns null when there is none, which is reported below.
			var KeyContainer = Object.Children.SingleOrDefault();
			if (KeyContainer == null)
				throw new ArgumentException("The provided object did not contain key data.", nameof(Object));
			var Key = AsymmetricAuthenticatorFactory.LoadKey(Alg, KeyContainer, TryLoadPrivate, Container);

			return new AlmebexCertificate(ClientName, ValidUntil, Alg, Key, Sig, AsymmetricAuthenticatorFactory);
		}
		/// <summary>
		/// Parses the certificate from its binary form from <see cref="ICertificate.ToByteArray"/>.
		/// </summary>
		/// <param name="Data">The binary data to parse.</param>
		/// <returns>The parsed certificate.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Data"/> is null.</exception>
		/// <exception cref="NotSupportedException">The algorithm in the certificate is not supported -OR- The type in the binary data was not supported.</exception>
		public virtual ICertificate Parse(byte[] Data)
		{
			if (Data == null)
				throw new ArgumentNullException(nameof(Data));

			// Inside this checked block, a length prefix above int.MaxValue makes the int cast
			// throw OverflowException, and so does Ptr overflowing.
			checked
			{
				var Ptr = 0;

				// The layout is type, algorithm, year as uint, month and day as single bytes,
				// client name, key, then signature. Every variable-length field is a uint length
				// followed by that many bytes, and GetUInt advances Ptr past the prefix itself.
				var TypeLen = (int)EndianSafeBitConverter.GetUInt(Data, ref Ptr);
				var Type = ArrayUtilities.Copy(Data, Ptr, TypeLen);
				Ptr += TypeLen;
				// The type is checked before anything else is read, so data of another certificate
				// type fails as NotSupportedException.
				if (!CertificateFlag.Almebex.Equals(Type))
					throw new NotSupportedException("The type in the binary data was not supported.");

				var AlgLen = (int)EndianSafeBitConverter.GetUInt(Data, ref Ptr);
				var AlgId = ArrayUtilities.Copy(Data, Ptr, AlgLen);
				Ptr += AlgLen;
				// This uses the same matching as Load, so only algorithms the authenticator
				// factory lists can be parsed.
				var AlgSelected = AsymmetricAuthenticatorFactory.GetAllSupported().SingleOrDefault(x => x.Equals(AlgId));
				if (AlgSelected is null)
					throw new NotSupportedException("The algorithm used in the certificate is not supported.");

				var Year = EndianSafeBitConverter.GetUInt(Data, ref Ptr);
				// Month and day take one byte each. Values DateTime rejects, such as month 13 or
				// day 30 in February, throw ArgumentOutOfRangeException.
				var Month = Data[Ptr++];
				var Day = Data[Ptr++];
				var ValidUntil = new DateTime((int)Year, Month, Day);

				var ClientNameLen = (int)EndianSafeBitConverter.GetUInt(Data, ref Ptr);
				var ClientName = EndianSafeBitConverter.GetString(Data, Ptr, ClientNameLen);
				Ptr += ClientNameLen;

				var KeyLen = (int)EndianSafeBitConverter.GetUInt(Data, ref Ptr);
				var Key = ArrayUtilities.Copy(Data, Ptr, KeyLen);
				Ptr += KeyLen;

				// The signature is the last field, so Ptr is not advanced past it. It is kept as
				// Base64 text, as in Load.
				var SigLen = (int)EndianSafeBitConverter.GetUInt(Data, ref Ptr);
				var Sig = EndianSafeBitConverter.EncodeBase64(Data, Ptr, SigLen);

				// The key is parsed only after every field has been read. ParseKey turns malformed
				// key bytes into ArgumentException rather than NotSupportedException.
				var KeyObj = AsymmetricAuthenticatorFactory.ParseKey(AlgSelected, Key);

				return new AlmebexCertificate(ClientName, ValidUntil, AlgSelected, KeyObj, Sig, AsymmetricAuthenticatorFactory);
			}
		}
	}
}
