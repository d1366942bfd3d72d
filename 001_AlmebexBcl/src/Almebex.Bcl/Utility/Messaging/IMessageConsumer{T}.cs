namespace Almebex.Bcl.Utility.Messaging
{
	/// <summary>
	/// Generic Interface of an message consumer.
	/// </summary>
	public interface IMessageConsumer<T> : IMessageConsumer where T : IMessage
	{
		/// <summary>
		/// Gets called when an message is dispatched.
		/// </summary>
		/// <param name="Message">Null if not found. Message which was dispatched.</param>
		/// <returns>Weather the message was handles.</returns>
		bool ReceiveMessage(T Message);
	}
}
