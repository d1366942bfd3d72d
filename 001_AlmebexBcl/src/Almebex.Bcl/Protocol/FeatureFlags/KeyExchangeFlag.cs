namespace Almebex.Bcl.Protocol.FeatureFlags
{
    /// <summary>
    /// A flag specifying a key exchange.
    /// </summary>
    public class KeyExchangeFlag : FeatureFlag
    {
        /// <summary>
        /// Returns a copy of a 512 bit DHE <see cref="KeyExchangeFlag"/>. Do not use outside of test environments.
        /// </summary>
        public static KeyExchangeFlag DhE512
        {
            get
            {
                // Every read builds a new instance, so two reads never return the same reference.
                return new KeyExchangeFlag("Key exchange", "DHE 512", "512 bit ephemeral Diffie-Hellmann exchange, only for testing.", "EX-TEST-DHE512", false);
            }
        }

        /// <summary>
        /// Returns a copy of a 4096 bit DHE <see cref="KeyExchangeFlag"/>.
        /// </summary>
        public static KeyExchangeFlag DhE4096
        {
            get
            {
                return new KeyExchangeFlag("Key exchange", "DHE 4096", "4096 bit ephemeral Diffie-Hellmann exchange.", "EX-DHE4096", false);
            }
        }

        /// <summary>
        /// Returns a copy of a 4096 bit DHE <see cref="KeyExchangeFlag"/> that includes a password plus the passing 
        /// of the information required for peers to calculate the password.
        /// </summary>
        public static KeyExchangeFlag DhE4096Pw
        {
            get
            {
                // The last argument sets IsPasswordNeeded, and only the two password variants pass
                // true.
                return new KeyExchangeFlag("Key exchange", "DHE 4096 with password", "4096 bit ephemeral Diffie-Hellmann exchange, with a user password.", "EX-DHE4096-PW", true);
            }
        }

        /// <summary>
        /// Return a copy of a EC-DH key exchange on the new P-521 curve. This curve is more secure than
        /// any other proposed for general cryptographic use. Do note that the binary representation of
        /// a EC-DH key will always be 66 bytes.
        /// </summary>
        public static KeyExchangeFlag EcDhEP521
        {
            get
            {
                return new KeyExchangeFlag("Key exchange", "EC-DHE on curve P-521", "Elliptic curve Diffie-Hellmann on curve P-521.", "EX-ECDHEP521", false);
            }
        }

        /// <summary>
        /// Return a copy of a EC-DH key exchange on the new P-521 curve plus the use of a password. This curve is more secure than
        /// any other proposed for general cryptographic use. Do note that the binary representation of
        /// a EC-DH key will always be 66 bytes.
        /// </summary>
        public static KeyExchangeFlag EcDhEP521Pw
        {
            get
            {
                return new KeyExchangeFlag("Key exchange", "EC-DHE on curve P-521 with password", "Elliptic curve Diffie-Hellmann on curve P-521, with a user password.", "EX-ECDHEP521-PW", true);
            }
        }

        /// <summary>
        /// Returs a <see cref="KeyExchangeFlag"/> that indicates no key exchange should happen, and just simple
        /// confirmation should happen.
        /// </summary>
        public static KeyExchangeFlag None
        {
            get
            {
                // The fourth argument is the binary identifier, passed to the base FeatureFlag as
                // a string.
                return new KeyExchangeFlag("Key exchange", "No key exchange", "No key exchange happens, only confirmation.", "EX-NO", false);
            }
        }

        #region Properties

        /// <summary>
        /// True if password information is needed from the user to operate.
        /// </summary>
        public bool IsPasswordNeeded { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Protected, so flags come only from the static properties or from subclasses. The two
        /// constructors differ only in whether the binary identifier is given as bytes or as a
        /// string.
        /// </summary>
        protected KeyExchangeFlag(string Category, string Name, string Description, byte[] Binary, bool IsPasswordNeeded) : base(Category, Name, Description, Binary)
        {
            this.IsPasswordNeeded = IsPasswordNeeded;
        }

        protected KeyExchangeFlag(string Category, string Name, string Description, string Binary, bool IsPasswordNeeded) : base(Category, Name, Description, Binary)
        {
            this.IsPasswordNeeded = IsPasswordNeeded;
        }

        #endregion
    }
}
