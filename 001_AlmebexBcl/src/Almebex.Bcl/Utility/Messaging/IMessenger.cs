namespace Almebex.Bcl.Utility.Messaging
{
	/// <summary>
	/// Consumers are registered per message type T; UnRegister needs the same instance and T.
	/// </summary>
	public interface IMessenger
	{
		/// <summary>
		/// Sends an message.
		/// </summary>
		/// <returns>Weather the sending was successfull.</returns>
		bool SendMessage<T>(T Message) where T : IMessage;

		/// <summary>
		/// Registers an consumer that will be called upon receiving an valid message.
		/// </summary>
		void Register<T>(IMessageConsumer<T> Consumer) where T : IMessage;

		/// <summary>
		/// Removes an consumer.
		/// </summary>
		void UnRegister<T>(IMessageConsumer<T> Consumer) where T : IMessage;
	}
}
