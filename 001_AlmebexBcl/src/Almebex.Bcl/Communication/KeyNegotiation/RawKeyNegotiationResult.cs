using System;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    ///     Represents the result of a successful <see cref="KeyNegotiation" />.
    /// </summary>
    public class RawKeyNegotiationResult
    {
        /// <summary>
        ///     The algorithm identifier for the selected key exchange method.
        /// </summary>
        public byte[] KeyExchange { get; }

        /// <summary>
        ///     The algorithm identifier for the selected cipher or symmetrical encryption method.
        /// </summary>
        public byte[] Cipher { get; }

        /// <summary>
        ///     Creates a new <see cref="RawKeyNegotiationResult" />.
        /// </summary>
        /// <param name="KeyExchange">Selected key exchange.</param>
        /// <param name="Cipher">Selected cipher.</param>
        public RawKeyNegotiationResult (byte[] KeyExchange, byte[] Cipher)
        {
            // Only null is rejected here, not empty arrays. On the initiator side an empty
            // identifier is treated as a refusal before this type is built.
            this.KeyExchange = KeyExchange ?? throw new ArgumentNullException (nameof (KeyExchange));
            this.Cipher = Cipher ?? throw new ArgumentNullException (nameof (Cipher));
        }
    }
}
