namespace Almebex.Bcl.Utility
{
	/// <summary>
	/// Interface of an class changing the way bytes are stored.
	/// Is reversible.
	/// </summary>
	public interface IBinaryFormatConverter
	{
		/// <summary>
		/// Converts to converter format.
		/// </summary>
		/// <param name="Source">Source array.</param>
		/// <returns>Converted bytes.</returns>
		byte[] Convert(byte[] Source);

		/// <summary>
		/// Converts from converter format.
		/// </summary>
		/// <param name="Destination">Destinationn array.</param>
		/// <returns>Converted bytes.</returns>
		byte[] ConvertBack(byte[] Destination);
	}
}
