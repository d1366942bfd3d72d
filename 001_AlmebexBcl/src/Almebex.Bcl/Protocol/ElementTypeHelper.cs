using System;

namespace Almebex.Bcl.Protocol
{
    /// <summary>
    /// A helper class for converting ElementType.
    /// </summary>
    public static class ElementTypeHelper
    {
        /// <summary>
        /// Converts ElementType to a byte.
        /// </summary>
        /// <param name="Type">The ElementType to be converted.</param>
        /// <returns>The byte to which the type converts.</returns>
        public static byte GetByte(this ElementType Type)
        {
            // The cast keeps only the numeric value, so it round-trips with GetElementType.
            return (byte)Type;
        }

        /// <summary>
        /// Converts a byte to ElementType.
        /// </summary>
        /// <param name="Type">The byte to be converted.</param>
        /// <returns>The ElementType to which the byte converts.</returns>
        public static ElementType GetElementType(this byte Type)
        {
            // Any byte converts, even one that matches no named ElementType member; no check is
            // made here.
            return (ElementType)Type;
        }
    }
}
