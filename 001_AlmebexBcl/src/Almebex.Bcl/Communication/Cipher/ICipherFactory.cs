using System.Collections.Generic;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Communication.Cipher
{
    /// <summary>
    /// Represents a factory that allows creations of ciphers and allows to query information about ciphers.
    /// </summary>
    public interface ICipherFactory
    {
        /// <summary>
        /// Determines whether a specific <see cref="CipherFlag"/> requires an <see cref="ICipherContainer"/>.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <returns><see langword="true"/> if an <see cref="ICipherContainer"/> is required, or
        /// <see langword="false"/>.</returns>
        bool IsCipherNeeded(CipherFlag Cipher);

        /// <summary>
        /// Gets a value indicating whether the specified <see cref="CipherFlag"/> is suppported.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <returns><see langword="true"/> if the cipher is supported; otherwise, <see langword="false"/>.</returns>
        bool IsSupported(CipherFlag Cipher);

        /// <summary>
        /// Gets a list of the ciphers that are supported.
        /// </summary>
        /// <returns>A enumeration of all supported ciphers.</returns>
        IEnumerable<CipherFlag> GetAllSupported();

        /// <summary>
        /// Gets a list of the ciphers which are recommended.
        /// </summary>
        /// <returns>An enumeration of all recommended ciphers</returns>
        IEnumerable<CipherFlag> GetAllRecommended();

        /// <summary>
        /// Gets the number of bytes of key material required to support the specified cipher.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <returns>The number of bytes of key material.</returns>
        /// <exception cref="T:System.NotSupportedException">Thrown when the specified cipher is not supported.</exception>
        int GetKeyLength(CipherFlag Cipher);

        /// <summary>
        /// Create an <see cref="ICipherContainer"/> for the specified cipher using the key supplied.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <param name="Key">The key to use in combination with the cipher.</param>
        /// <param name="IsInitiator">A value indicating whether the initiating end is using this cipher.</param>
        /// <param name="Settings">The settings that are applied to the <see cref="IPipelineConsumerProducer{TIn,TOut}"/>.
        /// </param>
        /// <returns>The <see cref="ICipherContainer"/>.</returns>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="Key"/> is <see langword="null" />.</exception>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="Cipher"/> is <see langword="null" />.</exception>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="Settings"/> is <see langword="null" />.</exception>
        /// <exception cref="T:System.ArgumentException"><paramref name="Cipher"/> requires no
        /// container.</exception>
        /// <exception cref="T:System.ArgumentException"><paramref name="Key"/> has an invalid
        /// length.</exception>
        ICipherContainer CreateCipher(CipherFlag Cipher, byte[] Key, bool IsInitiator, PipelineSettings Settings);
    }
}
