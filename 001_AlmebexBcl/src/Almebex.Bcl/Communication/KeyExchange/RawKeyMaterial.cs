/*
 * Carries the inputs to key derivation gathered during a Diffie-Hellmann exchange.
 * KeyExchangeHandler passes KeyMaterial, Salt and AppInfo to KeyDeriver and, when
 * HasUserPasswordInput is set, uses PasswordSalt for the PBKDF2 password step.
 */
using System;

namespace Almebex.Bcl.Communication.KeyExchange
{
    public class RawKeyMaterial
    {
        public byte[] KeyMaterial   { get; }
        public byte[] Salt          { get; }
        public bool HasUserPasswordInput { get; }
        public byte[] PasswordSalt  { get; }
        public byte[] AppInfo       { get; }

        /// <summary>
        /// Without a password salt, the material is marked as having no password input, and
        /// PasswordSalt becomes an empty array rather than null.
        /// </summary>
        public RawKeyMaterial(byte[] KeyMaterial, byte[] Salt, byte[] AppInfo)
        {
            this.KeyMaterial        = KeyMaterial ?? throw new ArgumentNullException(nameof(KeyMaterial));
            this.Salt               = Salt ?? throw new ArgumentNullException(nameof(Salt));
            this.AppInfo            = AppInfo ?? throw new ArgumentNullException(nameof(AppInfo));
            HasUserPasswordInput    = false;
            PasswordSalt            = new byte[0];
        }

        /// <summary>
        /// Supplying a password salt, even an empty one, is what marks the material as needing a
        /// user password.
        /// </summary>
        public RawKeyMaterial(byte[] KeyMaterial, byte[] Salt, byte[] PasswordSalt, byte[] AppInfo) 
        {
            this.KeyMaterial         = KeyMaterial ?? throw new ArgumentNullException(nameof(KeyMaterial));
            this.Salt                = Salt ?? throw new ArgumentNullException(nameof(Salt));
            this.PasswordSalt        = PasswordSalt ?? throw new ArgumentNullException(nameof(PasswordSalt));
            this.AppInfo             = AppInfo ?? throw new ArgumentNullException(nameof(AppInfo));
            HasUserPasswordInput     = true;
        }
    }
}
