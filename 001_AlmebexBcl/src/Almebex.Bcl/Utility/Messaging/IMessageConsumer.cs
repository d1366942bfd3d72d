namespace Almebex.Bcl.Utility.Messaging
{
	/// <summary>
	/// Marker of a message consumer, see <see cref="IMessageConsumer{T}"/>.
	/// </summary>
	public interface IMessageConsumer
	{
	}
}
