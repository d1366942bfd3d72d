namespace Almebex.Bcl.Utility.Messaging
{
	/// <summary>
	/// Marker of a message sent through an <see cref="IMessenger"/>.
	/// </summary>
	public interface IMessage
	{
	}
}
