using System;
using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    ///     Represents the result of a successful <see cref="KeyNegotiation" />.
    /// </summary>
    public class KeyNegotiationResult : IKeyNegotiationResult
    {
        /// <summary>
        ///     The selected key exchange method.
        /// </summary>
        public KeyExchangeFlag KeyExchange { get; }

        /// <summary>
        ///     The selected cipher or symmetrical encryption method.
        /// </summary>
        public CipherFlag Cipher { get; }

        /// <summary>
        ///     Creates a new <see cref="KeyNegotiationResult" />.
        /// </summary>
        /// <param name="KeyExchange">Selected key exchange.</param>
        /// <param name="Cipher">Selected cipher.</param>
        public KeyNegotiationResult (KeyExchangeFlag KeyExchange, CipherFlag Cipher)
        {
            // Both flags are required, so consumers of a result never need null checks.
            this.KeyExchange = KeyExchange ?? throw new ArgumentNullException (nameof (KeyExchange));
            this.Cipher = Cipher ?? throw new ArgumentNullException (nameof (Cipher));
        }
    }
}
