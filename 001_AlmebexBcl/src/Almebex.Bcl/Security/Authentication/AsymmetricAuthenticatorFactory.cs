using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Hash;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Almebex.Bcl.Security.Authentication
{
	/// <summary>
	/// The provider to instantiate asymmetric authenticators.
	/// </summary>
	public class AsymmetricAuthenticatorFactory
		:
		IAsymmetricAuthenticatorFactory
	{
		/// <summary>
		/// The array factory to use.
		/// </summary>
		protected IArrayFactory ArrayFactory { get; }

		/// <summary>
		/// Initializes an instance of this factory.
		/// </summary>
		/// <param name="ArrayFactory">The array factory to use.</param>
		/// <exception cref="ArgumentNullException"><paramref name="ArrayFactory"/> is null.</exception>
		public AsymmetricAuthenticatorFactory(IArrayFactory ArrayFactory)
		{
			// The array factory is passed to every signer, verifier and stream authenticator built
			// here, so it is required up front.
			if (ArrayFactory == null)
				throw new ArgumentNullException(nameof(ArrayFactory));

			this.ArrayFactory = ArrayFactory;
		}

		/// <summary>
		/// Returns whether the provided algorithm is supported.
		/// </summary>
		/// <param name="Algorithm">The algorithm to verify.</param>
		/// <returns>Whether the provided algorithm is supported.</returns>
		public virtual bool IsSupported(AsymmetricAuthenticationFlag Algorithm)
			=>
				GetAllSupported().Contains(Algorithm)
				;

		/// <summary>
		/// Returns whether the provided algorithm is supported.
		/// </summary>
		/// <param name="Algorithm">The algorithm to verify.</param>
		/// <returns>Whether the provided algorithm is supported.</returns>
		public virtual bool IsSupported(byte[] Algorithm)
			=>
				GetAllSupported().Any(x => x.Equals(Algorithm))
				;

		/// <summary>
		/// Gets all supported algorithms.
		/// </summary>
		/// <returns>All supported algorithms.</returns>
		public virtual IEnumerable<AsymmetricAuthenticationFlag> GetAllSupported()
			=>
			new[]
				{
					AsymmetricAuthenticationFlag.EcDsaSha256P521,
					AsymmetricAuthenticationFlag.Rsa4096PssSha256,
				}
			/// <summary>
			/// Every other method checks against this list before branching on the algorithm. A
			/// flag added here also needs a branch in GetSigner, GetVerifier, GenerateKeyFor,
			/// ParseKey and LoadKey, or those methods reach their final generic Exception. A new
			/// array is built on each call, so callers cannot change the set held here.
			/// </summary>
			;

		/// <summary>
		/// Gets all recommended algorithms.
		/// </summary>
		/// <returns>All recommended algorithms.</returns>
		public virtual IEnumerable<AsymmetricAuthenticationFlag> GetAllRecommended()
			=>
			new[]
				{
					AsymmetricAuthenticationFlag.EcDsaSha256P521,
				}
			/// <summary>
			/// Recommended is a subset of the supported list. Only the P-521 ECDSA flag is
			/// recommended; RSA-PSS is still accepted but not recommended.
			/// </summary>
			;

		/// <summary>
		/// Gets the authenticator to sign data with.
		/// </summary>
		/// <param name="Algorithm">The algorithm to get the signer for.</param>
		/// <param name="Key">The key to get the signer for.</param>
		/// <returns>The signer for the algorithm.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Algorithm"/> or <paramref name="Key"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="Key"/> does not have private information -OR- <paramref name="Key"/> is invalid for the <paramref name="Algorithm"/>.</exception>
		/// <exception cref="NotSupportedException"><paramref name="Algorithm"/> is not supported.</exception>
		public virtual IMessageSigner GetSigner(AsymmetricAuthenticationFlag Algorithm, IAsymmetricKey Key)
		{
			// Checks run in this order: null algorithm, null key, unsupported algorithm, then
			// missing private part. A null key is therefore reported as ArgumentNullException even
			// when the algorithm is also unsupported.
			if (Algorithm == null)
				throw new ArgumentNullException(nameof(Algorithm));
			if (Key == null)
				throw new ArgumentNullException(nameof(Key));

			if (!GetAllSupported().Contains(Algorithm))
				throw new NotSupportedException("The provided algorithm is not implemented.");
			// Signing needs the private half. A public-only key is rejected here rather than
			// inside the signer.
			if (!Key.HasPrivateInformation)
				throw new ArgumentException("The provided key does not have private information.", nameof(Key));

			if (Algorithm == AsymmetricAuthenticationFlag.EcDsaSha256P521)
			{
				// The key must implement the interface that matches the flag, so an RSA key passed
				// with the ECDSA flag fails as ArgumentException. The boolean argument is true
				// here and false in GetVerifier.
				if (Key is IEcKey Ec)
					return new EcDsa(Ec, HashUtilities.Create(Algorithm.HashAlgorithm), HashUtilities.CreateBC(Algorithm.HashAlgorithm), true, ArrayFactory);
				else
					throw new ArgumentException("The provided key is invalid for the algorithm.", nameof(Key));
			}
			else if (Algorithm == AsymmetricAuthenticationFlag.Rsa4096PssSha256)
			{
				if (Key is IRsaKey Rsa)
					return new RsaPss(Rsa, HashUtilities.CreateBC(Algorithm.HashAlgorithm), true, ArrayFactory);
				else
					throw new ArgumentException("The provided key is invalid for the algorithm.", nameof(Key));
			}
			else
				throw new Exception("Implementation error in the factory: Supported algorithm is not actually supported.");
		}

		/// <summary>
		/// Returns a stream authenticator using the provided signer.
		/// </summary>
		/// <param name="Signer">The signer to use to create the stream authenticator.</param>
		/// <returns>A stream authenticator.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Signer"/> is null.</exception>
		public virtual IMessageSigner GetStreamSigner(IMessageSigner Signer)
			=>
			new AsymmetricStreamAuthenticator(Signer ?? throw new ArgumentNullException(nameof(Signer)), ArrayFactory)
			;

		/// <summary>
		/// Gets the authenticator to verify data with.
		/// </summary>
		/// <param name="Algorithm">The algorithm to get the verifier for.</param>
		/// <param name="Key">The key to get the verifier for.</param>
		/// <returns>The verifier for the algorithm.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Algorithm"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="Key"/> is invalid for the <paramref name="Algorithm"/> -OR- The provided key is invalid for the algorithm.</exception>
		/// <exception cref="NotSupportedException"><paramref name="Algorithm"/> is not supported.</exception>
		public virtual IMessageVerifier GetVerifier(AsymmetricAuthenticationFlag Algorithm, IAsymmetricKey Key)
		{
			// Unlike GetSigner, Key is not checked for null, and no private information is
			// required. A null key fails the type pattern below, so it surfaces as
			// ArgumentException instead of ArgumentNullException.
			if (Algorithm == null)
				throw new ArgumentNullException(nameof(Algorithm));

			if (!GetAllSupported().Contains(Algorithm))
				throw new NotSupportedException("The provided algorithm is not supported.");

			if (Algorithm == AsymmetricAuthenticationFlag.EcDsaSha256P521)
			{
				if (Key is IEcKey Ec)
					return new EcDsa(Ec, HashUtilities.Create(Algorithm.HashAlgorithm), HashUtilities.CreateBC(Algorithm.HashAlgorithm), false, ArrayFactory);
				else
					throw new ArgumentException("The provided key is invalid for the algorithm.", nameof(Key));
			}
			else if (Algorithm == AsymmetricAuthenticationFlag.Rsa4096PssSha256)
			{
				if (Key is IRsaKey Rsa)
					return new RsaPss(Rsa, HashUtilities.CreateBC(Algorithm.HashAlgorithm), false, ArrayFactory);
				else
					throw new ArgumentException("The provided key is invalid for the algorithm.", nameof(Key));
			}
			else
				throw new Exception("Implementation error in the factory: Supported algorithm is not actually supported.");
		}

		/// <summary>
		/// Returns a stream authenticator using the provided verifier.
		/// </summary>
		/// <param name="Verifier">The verifier to use to create the stream authenticator.</param>
		/// <returns>A stream authenticator.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Verifier"/> is null.</exception>
		public virtual IMessageVerifier GetStreamVerifier(IMessageVerifier Verifier)
			=>
			new AsymmetricStreamAuthenticator(Verifier ?? throw new ArgumentNullException(nameof(Verifier)), ArrayFactory)
			;

		/// <summary>
		/// Generates a new key for the provided algorithm.
		/// </summary>
		/// <param name="Algorithm">The algorithm to generate keys for.</param>
		/// <returns>The new key.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Algorithm"/> is null.</exception>
		/// <exception cref="NotSupportedException"><paramref name="Algorithm"/> is not supported.</exception>
		public virtual IAsymmetricKey GenerateKeyFor(AsymmetricAuthenticationFlag Algorithm)
		{
			if (Algorithm == null)
				throw new ArgumentNullException(nameof(Algorithm));

			if (!GetAllSupported().Contains(Algorithm))
				throw new NotSupportedException("The provided algorithm is not supported.");

			// Key sizes follow the flag names: the NIST P-521 curve, and a 4096-bit RSA key.
			if (Algorithm == AsymmetricAuthenticationFlag.EcDsaSha256P521)
				return new EcKeyUtilities().CreateEcDsaNistPCurveKey(521);
			else if (Algorithm == AsymmetricAuthenticationFlag.Rsa4096PssSha256)
				return new RsaKeyUtilities().CreateKey(4096);
			else
				throw new Exception("Implementation error in the factory: Supported algorithm is not actually supported.");
		}

		/// <summary>
		/// Parses the provided key in <see cref="IAsymmetricKey.ToByteArray"/> format.
		/// </summary>
		/// <param name="Algorithm">The algorithm for the key.</param>
		/// <param name="Key">The data to parse the key from.</param>
		/// <returns>The parsed key.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Algorithm"/> or <paramref name="Key"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="Key"/> was not valid.</exception>
		/// <exception cref="NotSupportedException"><paramref name="Algorithm"/> is not supported.</exception>
		public virtual IAsymmetricKey ParseKey(AsymmetricAuthenticationFlag Algorithm, byte[] Key)
		{
			if (Algorithm == null)
				throw new ArgumentNullException(nameof(Algorithm));
			if (Key == null)
				throw new ArgumentNullException(nameof(Key));

			if (!GetAllSupported().Contains(Algorithm))
				throw new NotSupportedException("The provided algorithm is not supported.");

			// Any exception from the key constructors, including the generic one below, is
			// rethrown as ArgumentException with the original kept as the inner exception. Callers
			// therefore handle a single exception type for bad key data.
			try
			{
				if (Algorithm == AsymmetricAuthenticationFlag.EcDsaSha256P521)
					return new EcKey(Key);
				else if (Algorithm == AsymmetricAuthenticationFlag.Rsa4096PssSha256)
					return new RsaKey(Key);
				else
					throw new Exception("Implementation error in the factory: Supported algorithm is not actually supported.");
			}
			catch (Exception Ex)
			{
				throw new ArgumentException("The provided key was not valid.", nameof(Key), Ex);
			}
		}

		/// <summary>
		/// Loads the key from storage.
		/// </summary>
		/// <param name="Algorithm">The algorithm for the key.</param>
		/// <param name="Key">The object from storage where key information is.</param>
		/// <param name="TryLoadPrivate">Whether to try and load private information along with the key.</param>
		/// <param name="Container">The storage container for the public/private key, if any.</param>
		/// <returns>The parsed key.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="Algorithm"/> or <paramref name="Key"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="Key"/> was not valid.</exception>
		/// <exception cref="NotSupportedException"><paramref name="Algorithm"/> is not supported.</exception>
		public virtual IAsymmetricKey LoadKey(AsymmetricAuthenticationFlag Algorithm, StorageObject Key, bool TryLoadPrivate, IStorageContainer Container = null)
		{
			if (Algorithm == null)
				throw new ArgumentNullException(nameof(Algorithm));
			if (Key == null)
				throw new ArgumentNullException(nameof(Key));

			if (!GetAllSupported().Contains(Algorithm))
				throw new NotSupportedException("The provided algorithm is not supported.");

			// This uses the same wrapping as ParseKey, so every failure inside either Load call
			// reaches the caller as ArgumentException.
			try
			{
				if (Algorithm == AsymmetricAuthenticationFlag.EcDsaSha256P521)
					return EcKey.Load(Key, TryLoadPrivate, Container);
				else if (Algorithm == AsymmetricAuthenticationFlag.Rsa4096PssSha256)
					return RsaKey.Load(Key, TryLoadPrivate, Container);
				else
					throw new Exception("Implementation error in the factory: Supported algorithm is not actually supported.");
			}
			catch (Exception Ex)
			{
				throw new ArgumentException("The provided key was not valid.", nameof(Key), Ex);
			}
		}
	}
}
