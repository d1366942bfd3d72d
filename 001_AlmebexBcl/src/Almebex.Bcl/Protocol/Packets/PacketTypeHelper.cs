using System;
using System.Collections.Generic;
using System.Linq;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    public static class PacketTypeHelper
    {
        /// <summary>
        /// Single-byte types below 60 are reserved, and so are their continued forms 128 to 187.
        /// Multi-byte types are always allowed. Example: 5 and 133 are rejected, while 60, 200 and
        /// any two-byte type pass.
        /// </summary>
        public static bool IsAllowedForCustom(IReadOnlyList<byte> Type)
        {
            if (Type.Count == 1 && (Type[0] < 60 || (Type[0] >= 128 && Type[0] < 188)))
                return false;
            else return true;
        }

        /// <summary>
        /// Creates the continued packet type for the given type.
        /// </summary>
        /// <param name="Type">The type to get the continued type for.</param>
        /// <returns>A packet type indicating a continued packet that is based of the given type.</returns>
        public static IArray CreateContinuedFrom(IReadOnlyList<byte> Type)
        {
            // Works on a copy so the caller's type is never modified.
            byte[] result = new byte[Type.Count];
            for (int i = 0; i < Type.Count; i++)
                result[i] = Type[i];

            // The continued flag is the value 128 in the first byte. Adding it only when it is
            // missing keeps the call idempotent: 10 becomes 138, and 138 stays 138.
            if(!IsContinued(result))
                result[0] += 128;

            return result.AsIArray();
        }

        /// <summary>
        /// Creates the single re-usable packet type for the given type.
        /// </summary>
        /// <param name="Type">The type to get the re-usable type for.</param>
        /// <returns>A packet type indicating a re-usable packet that is based of the given type.</returns>
        public static IArray CreateSingleFrom(IReadOnlyList<byte> Type)
        {
            byte[] result = new byte[Type.Count];
            for (int i = 0; i < Type.Count; i++)
                result[i] = Type[i];

            // This is the reverse of CreateContinuedFrom: 138 becomes 10, and 10 stays 10.
            if (IsContinued(result))
                result[0] -= 128;

            return result.AsIArray();
        }

        /// <summary>
        /// Returns true, if this type indicates a continued packet.
        /// </summary>
        /// <param name="Type">The type to check.</param>
        /// <returns>True, if the packet is continued.</returns>
        public static bool IsContinued(this IReadOnlyList<byte> Type)
        {
            // Index 0 is read unconditionally, so an empty type is not supported.
            return Type[0] >= 128;
        }

        /// <summary>
        /// Compares the two packet types and returns true if they will "behave" the same despite the re-usable/continued properties.
        /// </summary>
        /// <param name="Left">The left type to compare.</param>
        /// <param name="Right">The right type to compare.</param>
        /// <returns>True, if the types are equal.</returns>
        public static bool AreEqual(this IReadOnlyList<byte> Left, IReadOnlyList<byte> Right)
        {
            // Types of different length never match. Only the first byte carries the flag, so when
            // the flags differ, that byte is compared with an offset of 128. Example: {138, 5}
            // equals {10, 5}.
            if (Left.Count != Right.Count)
                return false;
            else if (IsContinued(Left) && !IsContinued(Right))
            {
                // Left: continued, right: re-usable
                for(int i = 0; i < Left.Count; i++)
                {
                    // The sum is computed as int, so Right[0] + 128 cannot wrap around as a byte
                    // would.
                    if (Left[i] != Right[i] + (i == 0 ? 128 : 0))
                        return false;
                }
                return true;
            }
            else if(!IsContinued(Left) && IsContinued(Right))
            {
                // Left: re-usable, right: continued
                for (int i = 0; i < Left.Count; i++)
                {
                    if (Left[i] + (i == 0 ? 128 : 0) != Right[i])
                        return false;
                }
                return true;
            }
            else return Left.Compare(Right);
        }
    }
}
