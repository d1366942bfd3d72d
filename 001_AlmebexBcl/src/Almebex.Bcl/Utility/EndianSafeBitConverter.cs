/*
 * Static helpers that turn unsigned integers, booleans, text and big integers into byte arrays and
 * back. Fixed-width integers are written least significant byte first. On a big-endian machine the
 * writers reverse BitConverter's output, and the readers reverse the whole input and recompute the
 * offset. Each reader has a ref Index overload that advances the index by the value's width, so
 * consecutive fields can be read in sequence. Text is UTF-8, and the Base64 and hex helpers wrap
 * framework routines.
 */
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Runtime.InteropServices;

using Org.BouncyCastle.Math;

namespace Almebex.Bcl.Utility
{
    public static class EndianSafeBitConverter
    {
        public static byte[] GetBytes(ushort Value)
        {
            var Bytes = BitConverter.GetBytes(Value);

            // On little-endian hardware BitConverter already puts the least significant byte
            // first; for example, 0x1234 gives 34 12. On big-endian hardware the reversal produces
            // the same order.
            return BitConverter.IsLittleEndian ? Bytes : Bytes.Reverse().ToArray();
        }

        public static byte[] GetBytes(uint Value)
        {
            var Bytes = BitConverter.GetBytes(Value);

            return BitConverter.IsLittleEndian ? Bytes : Bytes.Reverse().ToArray();
        }

        public static byte[] GetBytes(ulong Value)
        {
            var Bytes = BitConverter.GetBytes(Value);

            return BitConverter.IsLittleEndian ? Bytes : Bytes.Reverse().ToArray();
        }

        public static byte[] GetBytes(string Value)
        {
            return Encoding.UTF8.GetBytes(Value);
        }

        public static byte[] GetBytes(char[] Value)
        {
            return Encoding.UTF8.GetBytes(Value);
        }

        /// <summary>
        /// Encodes the secret without creating a managed string. The BSTR copy is released through
        /// ZeroFreeBSTR, and the unmanaged scratch buffer goes through ArrayUtilities.Destroy
        /// before FreeHGlobal. Only the returned array keeps the encoded bytes.
        /// </summary>
        public static unsafe byte[] GetBytes(SecureString Value)
        {
            if (Value == null)
                throw new ArgumentNullException(nameof(Value));

            IntPtr StringPtr = Marshal.SecureStringToBSTR(Value);
            try
            {
                // GetMaxByteCount is the worst case for Value.Length UTF-16 units, so the encoder
                // cannot run out of room. The real Count is usually smaller, and only that many
                // bytes are copied out.
                var MaxBytes = Encoding.UTF8.GetMaxByteCount(Value.Length);

                var OutPtr = Marshal.AllocHGlobal(MaxBytes);
                try
                {
                    var StringBytes = (char*)StringPtr.ToPointer();
                    var OutBytes = (byte*)OutPtr.ToPointer();
                    
                    var Count = Encoding.UTF8.GetBytes(StringBytes, Value.Length, OutBytes, MaxBytes);

                    var OutValue = new byte[Count];
                    Marshal.Copy(OutPtr, OutValue, 0, Count);

                    return OutValue;
                }
                finally
                {
                    // This runs even if encoding throws, so the scratch buffer is passed to
                    // Destroy and freed on every path.
                    var Pointer = (byte*)OutPtr.ToPointer();
                    ArrayUtilities.Destroy(Pointer, MaxBytes);

                    Marshal.FreeHGlobal(OutPtr);
                }
            }
            finally
            {
                // The outer finally releases the BSTR last, after the inner scratch buffer has
                // been handled.
                Marshal.ZeroFreeBSTR(StringPtr);
            }
        }

        public static byte GetByte(bool Value)
        {
            return Value ? (byte)1 : (byte)0;
        }

        public static ushort GetUShort(byte[] Binary)
        {
            return GetUShort(Binary, 0);
        }

        /// <summary>
        /// On the big-endian path, reversing moves byte k to position Length-1-k, so a value that
        /// starts at Index starts at Length-Index-2 in the reversed copy. For a 6-byte array with
        /// Index 1, reversed positions 3 and 4 are read, and byte 2 becomes the high byte. Each
        /// call copies the whole array.
        /// </summary>
        public static ushort GetUShort(byte[] Binary, int Index)
        {
            return BitConverter.IsLittleEndian 
                ? BitConverter.ToUInt16(Binary, Index) 
                : BitConverter.ToUInt16(Binary.Reverse().ToArray(), Binary.Length - Index - GetUShortLength());
        }

        /// <summary>
        /// Reads at Index, then advances Index by 2 so the next read starts right after; for
        /// example, Index 4 becomes 6. The uint and ulong overloads below do the same with steps of
        /// 4 and 8.
        /// </summary>
        public static ushort GetUShort(byte[] Binary, ref int Index)
        {
            var Value = GetUShort(Binary, Index);

            Index = Index + GetUShortLength();

            return Value;
        }

        public static uint GetUInt(byte[] Binary)
        {
            return GetUInt(Binary, 0);
        }

        public static uint GetUInt(byte[] Binary, int Index)
        {
            return BitConverter.IsLittleEndian
                ? BitConverter.ToUInt32(Binary, Index)
                : BitConverter.ToUInt32(Binary.Reverse().ToArray(), Binary.Length - Index - GetUIntLength());
        }

        public static uint GetUInt(byte[] Binary, ref int Index)
        {
            var Value = GetUInt(Binary, Index);

            Index = Index + GetUIntLength();

            return Value;
        }

        public static ulong GetULong(byte[] Binary)
        {
            return GetULong(Binary, 0);
        }

        public static ulong GetULong(byte[] Binary, int Index)
        {
            return BitConverter.IsLittleEndian
                ? BitConverter.ToUInt64(Binary, Index)
                : BitConverter.ToUInt64(Binary.Reverse().ToArray(), Binary.Length - Index - GetULongLength());
        }

        public static ulong GetULong(byte[] Binary, ref int Index)
        {
            var Value = GetULong(Binary, Index);

            Index = Index + GetULongLength();

            return Value;
        }

        public static bool GetBool(byte[] Binary)
        {
            return GetBool(Binary, 0);
        }

        /// <summary>
        /// Accepts only the bytes 0 and 1, which are what GetByte writes; any other byte throws
        /// ArgumentException.
        /// </summary>
        public static bool GetBool(byte[] Binary, int Index)
        {
            if (Binary[Index] == 1)
                return true;
            else if (Binary[Index] == 0)
                return false;
            else
                throw new ArgumentException("Provided binary value is not a boolean.");
        }

        public static bool GetBool(byte[] Binary, ref int Index)
        {
            var Value = GetBool(Binary, Index);

            // sizeof(bool) is 1, matching the single byte that GetByte produces.
            Index = Index + GetBoolLength();

            return Value;
        }
        
        public static string GetString(byte[] Binary)
        {
            return Encoding.UTF8.GetString(Binary);
        }

        public static string GetString(byte[] Binary, int Index, int Count)
        {
            return Encoding.UTF8.GetString(Binary, Index, Count);
        }

        public static int GetUShortLength()
        {
            return sizeof(ushort);
        }

        public static int GetUIntLength()
        {
            return sizeof(uint);
        }

        public static int GetULongLength()
        {
            return sizeof(ulong);
        }

        public static int GetBoolLength()
        {
            return sizeof(bool);
        }

        public static ushort GetUShortMaxValue()
        {
            return ushort.MaxValue;
        }

        public static byte[] DecodeBase64(string Input)
        {
            return Convert.FromBase64String(Input);
        }

        public static string EncodeBase64(byte[] Input)
        {
            return EncodeBase64(Input, 0, Input.Length);
        }

        public static string EncodeBase64(byte[] Input, int Index, int Count)
        {
            return Convert.ToBase64String(Input, Index, Count);
        }

        /// <summary>
        /// Takes every even offset and parses the two characters there as one base-16 byte; for
        /// example, "0AFF" gives 0x0A and 0xFF. With an odd-length string, the last Substring call
        /// throws.
        /// </summary>
        public static byte[] HexToBytes(string Hex)
        {
            return Enumerable.Range(0, Hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(Hex.Substring(x, 2), 16))
                .ToArray();
        }

        public static string BytesToHex(byte[] Bytes)
        {
            // BitConverter.ToString writes uppercase pairs separated by dashes, such as 0A-FF, and
            // removing the dashes gives 0AFF.
            return BitConverter.ToString(Bytes).Replace("-", String.Empty);
        }
        
        /// <summary>
        /// ToByteArrayUnsigned is big-endian with no sign byte. Reversing it gives least
        /// significant byte first, the order that BytesToBcBigInteger expects.
        /// </summary>
        public static byte[] BcBigIntegerToBytes(BigInteger Integer) => Integer.ToByteArrayUnsigned().Reverse().ToArray();

        /// <summary>
        /// Produces little-endian two's complement, which may carry an extra sign byte; for
        /// example, 255 gives FF 00.
        /// </summary>
        public static byte[] NumericsBigIntegerToBytes(System.Numerics.BigInteger Integer) => Integer.ToByteArray();

        /// <summary>
        /// Reverses back to big-endian and passes sign 1, so the bytes are always read as a
        /// non-negative magnitude.
        /// </summary>
        public static BigInteger BytesToBcBigInteger(byte[] Bytes) => new BigInteger(1, Bytes.Reverse().ToArray());

        public static System.Numerics.BigInteger BytesToNumericsBigInteger(byte[] Bytes)
        {
            // The extra zero byte at the most significant end makes the two's complement
            // constructor read the value as non-negative. FF alone would give -1, while FF 00
            // gives 255.
            var Area = new byte[Bytes.Length + 1];

            Buffer.BlockCopy(Bytes, 0, Area, 0, Bytes.Length);
            
            var NumericInteger = new System.Numerics.BigInteger(Area);

            return NumericInteger;
        }
    }
}
