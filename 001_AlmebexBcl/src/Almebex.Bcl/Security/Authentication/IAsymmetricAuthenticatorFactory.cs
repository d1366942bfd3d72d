using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using System.Collections.Generic;

namespace Almebex.Bcl.Security.Authentication
{
	/// <summary>
	/// Interface of an factory creating asymmetric signers verifiers.
	/// </summary>
	public interface IAsymmetricAuthenticatorFactory
	{
		/// <summary>
		/// Indicates if an given algorithm is supported.
		/// </summary>
		bool IsSupported(AsymmetricAuthenticationFlag Algorithm);

		/// <summary>
		/// Indicates if an given algorithm is supported.
		/// </summary>
		bool IsSupported(byte[] Algorithm);

		/// <summary>
		/// Gets the profiles supported by this factory.
		/// </summary>
		IEnumerable<AsymmetricAuthenticationFlag> GetAllSupported();

		/// <summary>
		/// Gets the profiles recommended by this factory.
		/// </summary>
		IEnumerable<AsymmetricAuthenticationFlag> GetAllRecommended();

		/// <summary>
		/// Creates an signer using an specific algorithm and key.
		/// </summary>
		/// <param name="Key">Key to be used.</param>
		IMessageSigner GetSigner(AsymmetricAuthenticationFlag Algorithm, IAsymmetricKey Key);

		/// <summary>
		/// Gets an signer from an existing signer created by this factory 
		/// which is able to be used to multiple packets.
		/// </summary>
		IMessageSigner GetStreamSigner(IMessageSigner Signer);

		/// <summary>
		/// Creates an verifier using an specific algorithm and key.
		/// </summary>
		/// <param name="Key">Key to be used.</param>
		IMessageVerifier GetVerifier(AsymmetricAuthenticationFlag Algorithm, IAsymmetricKey Key);

		/// <summary>
		/// Gets an verifier from an existing verifier created by this factory 
		/// which is able to be used to multiple packets.
		/// </summary>
		IMessageVerifier GetStreamVerifier(IMessageVerifier Verifier);

		/// <summary>
		/// Generates an key that can be used to generate signers and verifiers.
		/// </summary>
		IAsymmetricKey GenerateKeyFor(AsymmetricAuthenticationFlag Algorithm);

		/// <summary>
		/// Tries to parse an public binary key.
		/// </summary>
		IAsymmetricKey ParseKey(AsymmetricAuthenticationFlag Algorithm, byte[] Key);

		/// <summary>
		/// Loads an key from and storage object and checks integrity.
		/// </summary>
		IAsymmetricKey LoadKey(AsymmetricAuthenticationFlag Algorithm, StorageObject Key, bool TryLoadPrivate, IStorageContainer Container = null);
	}
}
