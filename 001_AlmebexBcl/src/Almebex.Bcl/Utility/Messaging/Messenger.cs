/*
 * Delivers messages to registered consumers by type, holding each consumer only through a weak
 * reference so registration does not keep it alive. SendMessage offers the message to every live
 * consumer that implements IMessageConsumer<T>, and prunes references whose targets have been
 * collected. All list access happens under the Sync lock, and consumers are called while that lock
 * is held.
 */
using System;
using System.Collections.Generic;

using Almebex.Bcl.Logging;

namespace Almebex.Bcl.Utility.Messaging
{
    public class Messenger : IMessenger
    {
        protected object Sync { get; }

        protected List<WeakReference<IMessageConsumer>> Consumers { get; }

        public Messenger()
        {
            this.Sync = new object();
            this.Consumers = new List<WeakReference<IMessageConsumer>>();
        }

        /// <inheritdoc />
        public bool SendMessage<T>(T Message) where T : IMessage
        {
            if (Message == null)
                throw new ArgumentNullException(nameof(Message));

            lock (this.Sync)
            {
                // Becomes true once any consumer returns true; later false results do not reset
                // it.
                var WasObserved = false;

                // Dead references are gathered here and removed after the loop, because the list
                // cannot change while it is being enumerated.
                var ToRemove = new List<WeakReference<IMessageConsumer>>();

                foreach (var Consumer in this.Consumers)
                {
                    if (!Consumer.TryGetTarget(out var Target))
                    {
                        ToRemove.Add(Consumer);

                        continue;
                    }

                    // A consumer that does not implement IMessageConsumer<T> is skipped and counts
                    // as not observing the message.
                    var Observed = (Target as IMessageConsumer<T>)?.ReceiveMessage(Message) ?? false;

                    if (!WasObserved)
                        WasObserved = Observed;
                }

                foreach (var Reference in ToRemove)
                    this.Consumers.Remove(Reference);

                if (!WasObserved)
                    Logger.Log(this, LogLevel.Information, "A message of type " + Message.GetType().Name + " was not observed.", "SendMessage");

                return WasObserved;
            }
        }

        /// <inheritdoc />
        public void Register<T>(IMessageConsumer<T> Consumer) where T : IMessage
        {
            if (Consumer == null)
                throw new ArgumentNullException(nameof(Consumer));

            lock (this.Sync)
            {
                // Registering the same consumer twice adds two references, so it receives each
                // message twice.
                this.Consumers.Add(new WeakReference<IMessageConsumer>(Consumer));
            }
        }

        /// <inheritdoc />
        public void UnRegister<T>(IMessageConsumer<T> Consumer) where T : IMessage
        {
            if (Consumer == null)
                throw new ArgumentNullException(nameof(Consumer));

            lock (this.Sync)
            {
                // Removes every reference to this consumer and also any reference whose target is
                // gone.
                this.Consumers.RemoveAll(x => !x.TryGetTarget(out var Target) || Target == Consumer);
            }
        }
    }
}
