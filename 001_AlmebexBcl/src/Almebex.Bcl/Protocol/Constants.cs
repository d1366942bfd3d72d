namespace Almebex.Bcl.Protocol
{
    /// <summary>
    /// A class containing all constants used by this assembly.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// The default port of the listener.
        /// </summary>
        public const int Port = 13313;
        /// <summary>
        /// The fixed number of Pbkdf2 rounds used for the key exchange.
        /// </summary>
        public const int Pbkdf2RoundsForKeyExchange = 13333;
        /// <summary>
        /// The fixed number of bytes outputted by Pbkdf2 during key exchange.
        /// </summary>
        public const int Pbkdf2PasswordLengthForKeyExchange = 64;
        /// <summary>
        /// The maximal ammount of accepted packets in the current handshake protocol.
        /// </summary>
        public const int MaximalAllowedPacketCountDuringHandshake = 1;
        /// <summary>
        /// The recommended primality certainty requirement of P in a Diffie-Hellmann exchange.
        /// </summary>
        public const int RegularDiffieHellmannCertaintyRequirement = 128;
        /// <summary>
        /// The quick primality certainty requirement of P in a Diffie-Hellmann exchange, for quick tests.
        /// </summary>
        public const int TestDiffieHellmannCertaintyRequirement = 1;
        /// <summary>
        /// The default random strength.
        /// </summary>
        public const int DefaultRandomStrength = 128;
        /// <summary>
        /// The default ending timeout.
        /// </summary>
        public const int RecommendedEndingTimeout = 20000;
        /// <summary>
        /// The default timeout for receiving.
        /// </summary>
        public const int RecommendedReceiveTimeout = 120000;
        /// <summary>
        /// The default timeout for sending.
        /// </summary>
        public const int RecommendedSendTimeout = 120000;
    }
}
