using System;
using System.Linq;
using System.Text;
using Almebex.Bcl.Utility;

#nullable enable

namespace Almebex.Bcl.Security.SmartCard
{
    /// <summary>
    /// Converts a big endian RS signature to a little endian RS signature.
    /// <example>
    /// This is an example of converting the data.
    /// <code>
    /// IBinaryFormatConverter converter = new BigEndianRSToLittleEndianRSConverter();
    /// byte[] result = converter.Convert(new byte[]{ 0, 1, 2, 3, 4, 5, 6, 7 });
    /// </code>
    /// </example>
    /// <example>
    /// This is an example using the endian safe bit converter as an intermediary.
    /// <code>
    /// int value = 1234;
    /// byte[] data = EndianSafeBitConverter.GetBytesBigEndian(value);
    /// 
    /// IBinaryFormatConverter converter = new BigEndianRSToLittleEndianRSConverter();
    /// byte[] converted = converter.Convert(data);
    /// int result = EndianSafeBitConverter.ToInt32BigEndian(converted, 0);
    /// </code>
    /// </example>
    /// </summary>
    /// <seealso cref="Almebex.Bcl.Utility.IBinaryFormatConverter" />
    internal class BigEndianRSToLittleEndianRSConverter : IBinaryFormatConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BigEndianRSToLittleEndianRSConverter"/> class.
        /// </summary>
        internal BigEndianRSToLittleEndianRSConverter()
        {
        }

        /// <summary>
        /// Converts the provided data from the source format to the destination format.
        /// </summary>
        /// <param name="Source">The source buffer.</param>
        /// <returns>The converted buffer.</returns>
        public byte[] Convert(byte[] Source)
        {
            if (Source == null)
            {
                throw new ArgumentNullException("Source");
            }

            // The input is read as R followed by S of equal length, and the bytes of each half are
            // reversed separately: 0,1,2,3,4,5,6,7 becomes 3,2,1,0,7,6,5,4. The length must be
            // even; with 9 bytes each half is 4 long and the last byte is not part of the result.
            // Empty input gives an empty result.
            var R = ArrayUtilities.Copy(Source, 0, Source.Length / 2);
            var S = ArrayUtilities.Copy(Source, Source.Length / 2, Source.Length / 2);

            return ArrayUtilities.Concatenate(R.Reverse().ToArray(), S.Reverse().ToArray());

        }

        /// <summary>
        /// Converts the provided data from the destination format back to the source format.
        /// </summary>
        /// <param name="Destination">The destination buffer.</param>
        /// <returns>The converted buffer.</returns>
        public byte[] ConvertBack(byte[] Destination)
        {
            if (Destination == null)
            {
                throw new ArgumentNullException("Destination");
            }

            // Reversing each half is its own inverse, so converting back is the same operation.
            return Convert(Destination);
        }
    }
}
