using System.Collections.Generic;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Communication.KeyExchange
{
    /// <summary>
    /// Defines the result of a key exchange.
    /// </summary>
    public interface IKeyExchangeResult
    {
        /// <summary>
        /// Gets the context of the communication.
        /// </summary>
        ICommunicationContext Context { get; }

        /// <summary>
        /// Gets clearable resources allocated as a part of the key exchange.
        /// </summary>
        IReadOnlyCollection<IClearable> Clearables { get; }
    }
}
