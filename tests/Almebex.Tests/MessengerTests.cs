/*
 * Exercises Messenger's routing by message type. A consumer registered for ErrorMessage collects
 * what it is sent. SendMessage reports whether any consumer took a message. After UnRegister, the
 * same kind of message finds no one.
 */
using System;
using System.Collections.Generic;
using Almebex.Bcl.Utility.Messaging;
using Xunit;

namespace Almebex.Tests
{
    public class MessengerTests
    {
        /// <summary>
        /// A message type that has no consumer, used to show that delivery is chosen by type.
        /// </summary>
        private sealed class OtherMessage : IMessage
        {
        }

        private sealed class Consumer : IMessageConsumer<ErrorMessage>
        {
            public readonly List<ErrorMessage> Received = new List<ErrorMessage>();

            /// <summary>
            /// Returning true marks the message as taken, and the test expects SendMessage to
            /// report that result.
            /// </summary>
            public bool ReceiveMessage(ErrorMessage Message)
            {
                Received.Add(Message);
                return true;
            }
        }

        [Fact]
        public void RegisteredConsumerReceivesItsTypeUntilUnregistered()
        {
            var Messenger = new Messenger();
            var Consumer = new Consumer();
            var First = new ErrorMessage(new Exception("first"));

            Messenger.Register(Consumer);

            Assert.True(Messenger.SendMessage(First));
            // No consumer is registered for OtherMessage, so SendMessage returns false and
            // Received keeps its single entry.
            Assert.False(Messenger.SendMessage(new OtherMessage()));
            Assert.Equal(new[] { First }, Consumer.Received);

            Messenger.UnRegister(Consumer);

            // Once unregistered, the consumer no longer counts, so the send returns false and the
            // second message is not added.
            Assert.False(Messenger.SendMessage(new ErrorMessage(new Exception("second"))));
            Assert.Equal(new[] { First }, Consumer.Received);
        }
    }
}
