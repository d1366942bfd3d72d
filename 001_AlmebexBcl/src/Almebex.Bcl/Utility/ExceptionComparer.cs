/*
 * Orders exceptions using a table of priorities per type, where a higher number compares greater.
 * Lookups use the exact runtime type, so a subclass of a listed type counts as unlisted.
 * CreateDefault supplies a table covering this library's protocol, handshake and negotiation
 * exceptions along with some framework ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Almebex.Bcl.Protocol;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Communication.Handshake;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Communication.FeatureNegotiation;

namespace Almebex.Bcl.Utility
{
    public class ExceptionComparer : Comparer<Exception>
    {
        public IReadOnlyDictionary<Type, int> Priorities { get; }

        public ExceptionComparer(IDictionary<Type, int> Priorities)
        {
            // The table is copied, so later changes to the caller's dictionary do not affect the
            // comparer.
            this.Priorities = new ReadOnlyDictionary<Type, int>(new Dictionary<Type, int>(Priorities ?? throw new ArgumentNullException(nameof(Priorities))));
        }

        public static ExceptionComparer CreateDefault()
        {
            return new ExceptionComparer(new Dictionary<Type, int>
            {
                { typeof(MessageAuthenticationFailedException), 110 },

                { typeof(ProtocolException), 100 },

                { typeof(CommunicationException), 90 },

                { typeof(TimeoutException), 80 },

                { typeof(HandshakeRefusedException), 75 },
                { typeof(UntrustedCertificateException), 74 },
                { typeof(KeyNegotiationRefusedException), 73 },
                { typeof(FeatureNegotiationRefusedException), 72 },

                { typeof(ArgumentException), 70 },
                { typeof(ArgumentNullException), 60 },

                { typeof(System.Net.Sockets.SocketException), 50 },

                { typeof(InvalidOperationException), -1 },
            });
        }

        public override int Compare(Exception FirstException, Exception SecondException)
        {
            // If both types are listed, the result is the difference of their priorities; for
            // example, ProtocolException (100) against TimeoutException (80) gives 20. If only one
            // is listed, the result is its priority, negated when it is the second argument. An
            // unlisted exception therefore ranks below positive entries but above
            // InvalidOperationException at -1. If neither is listed, the result is 0.
            if (Priorities.ContainsKey(FirstException.GetType()) && Priorities.ContainsKey(SecondException.GetType()))
                return Priorities[FirstException.GetType()] - Priorities[SecondException.GetType()];
            else if (Priorities.ContainsKey(FirstException.GetType()))
                return Priorities[FirstException.GetType()];
            else if (Priorities.ContainsKey(SecondException.GetType()))
                return -Priorities[SecondException.GetType()];
            else
                return 0;
        }
    }
}
