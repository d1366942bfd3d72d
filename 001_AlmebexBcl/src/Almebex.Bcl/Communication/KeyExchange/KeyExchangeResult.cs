/*
 * Bundles the context produced by a key exchange with the objects that hold key material, so the
 * caller can clear them later. Both are required to be non-null, and the plain exchange passes an
 * empty list.
 */
using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Communication.KeyExchange
{
    public class KeyExchangeResult : IKeyExchangeResult
    {
        public Utility.ICommunicationContext Context { get; }
        public IReadOnlyCollection<Security.Utility.IClearable> Clearables { get; }

        public KeyExchangeResult(Utility.ICommunicationContext Context, IReadOnlyCollection<Security.Utility.IClearable> Clearables)
        {
            this.Context        = Context ?? throw new ArgumentNullException(nameof(Context));
            this.Clearables     = Clearables ?? throw new ArgumentNullException(nameof(Clearables));
        }
    }
}
