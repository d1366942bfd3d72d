using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    /// Defines the result of a key negotiation.
    /// </summary>
    public interface IKeyNegotiationResult
    {
        /// <summary>
        /// Gets the selected key exchange flag.
        /// </summary>
        KeyExchangeFlag KeyExchange { get; }

        /// <summary>
        /// Gets the selected cipher suite.
        /// </summary>
        CipherFlag Cipher { get; }
    }
}
