/*
 * Names the integer status values a native Argon2 call returns. Zero means success, and every
 * other member is a negative error code, mostly paired as too short/too long or too few/too many
 * for each input. An int is turned into a member by its number, so each member must keep the value
 * it has.
 */
namespace Almebex.Bcl.Security.KeyDerivation.Argon2
{
    /// <summary>
    /// The result codes returned by libargon2.
    /// </summary>
    public enum Argon2Result
    {
        /// <summary>
        /// Only this member is non-negative.
        /// </summary>
        Ok = 0,
        OutputPointerNull = -1,
        OutputTooShort = -2,
        OutputTooLong = -3,
        PasswordTooShort = -4,
        PasswordTooLong = -5,
        SaltTooShort = -6,
        SaltTooLong = -7,
        AssociatedDataTooShort = -8,
        AssociatedDataTooLong = -9,
        SecretTooShort = -10,
        SecretTooLong = -11,
        TimeTooSmall = -12,
        TimeTooLarge = -13,
        MemoryTooLittle = -14,
        MemoryTooMuch = -15,
        LanesTooFew = -16,
        LanesTooMany = -17,
        PasswordPointerMismatch = -18,
        SaltPointerMismatch = -19,
        SecretPointerMismatch = -20,
        AssociatedDataPointerMismatch = -21,
        MemoryAllocationError = -22,
        FreeMemoryCallbackNull = -23,
        AllocateMemoryCallbackNull = -24,
        IncorrectParameter = -25,
        IncorrectType = -26,
        OutputPointerMismatch = -27,
        ThreadsTooFew = -28,
        ThreadsTooMany = -29,
        MissingArguments = -30,
        EncodingFail = -31,
        DecodingFail = -32,
        ThreadFail = -33,
        DecodingLengthFail = -34,
        /// <summary>
        /// This is the lowest defined code; an int outside 0 to -35 casts to a value with no name
        /// here.
        /// </summary>
        VerifyMismatch = -35
    }
}
