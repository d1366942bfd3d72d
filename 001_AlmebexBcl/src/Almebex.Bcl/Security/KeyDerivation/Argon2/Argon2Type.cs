namespace Almebex.Bcl.Security.KeyDerivation.Argon2
{
	/// <summary>
	/// Type of an argon 2 hash. (Use i or id in almost every case).
	/// Using variable d or no type could compromise security.
	/// </summary>
	public enum Argon2Type
	{
		/// <summary>
		///  Suited for password hashing and password-based key derivation.
		/// </summary>
		i = 0,
		/// <summary>
		/// NOT RECOMMENDED in any case, suitable for cryptocurrency purposes
		/// </summary>
		d = 1,
		/// <summary>
		/// DEFAULT,  Suited for password hashing, password-based key derivation, and cachetiming- attack-resilient protocols.
		/// </summary>
		id = 2
	}

	/// <summary>
	/// Members carry the version numbers themselves, 0x10 and 0x13, rather than ordinals, so the
	/// numeric value equals the version.
	/// </summary>
	public enum Argon2Version
	{
		/// <summary>
		/// Version 1.0
		/// </summary>
		Version10 = 0x10,

		/// <summary>
		/// Version 1.3
		/// </summary>
		Version13 = 0x13 // Current, DEFAULT
	}
}
