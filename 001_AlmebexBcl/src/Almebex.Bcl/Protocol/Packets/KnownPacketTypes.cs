using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// Contains all known packet types defined by Almebex.Bcl.
    /// </summary>
    public static class KnownPacketTypes
    {
        /// <summary>
        /// Messages that are involved in the handshake stage
        /// </summary>
        public static IReadOnlyList<byte> HandshakeOffer = new ReadOnlyCollection<byte>(new byte[] { 0 });

        /// <summary>
        /// Messages that are involved in the handshake stage
        /// </summary>
        public static IReadOnlyList<byte> HandshakeResponse = new ReadOnlyCollection<byte>(new byte[] { 1 });

        /// <summary>
        /// Messages that are involved in the secondary handshake
        /// </summary>
        public static IReadOnlyList<byte> SecondaryHandshakeOffer = new ReadOnlyCollection<byte>(new byte[] { 2 });

        /// <summary>
        /// Messages that are involved in the secondary handshake
        /// </summary>
        public static IReadOnlyList<byte> SecondaryHandshakeResponse = new ReadOnlyCollection<byte>(new byte[] { 3 });

        /// <summary>
        /// Messages that are involved in certificate exchanges.
        /// </summary>
        public static IReadOnlyList<byte> CertificateExchange = new ReadOnlyCollection<byte>(new byte[] { 4 });

        /// <summary>
        /// Messages that are involved in key negotiation
        /// </summary>
        public static IReadOnlyList<byte> KeyNegotiationOffer = new ReadOnlyCollection<byte>(new byte[] { 5 });

        /// <summary>
        /// Messages that are involved in key negotiation
        /// </summary>
        public static IReadOnlyList<byte> KeyNegotiationResponse = new ReadOnlyCollection<byte>(new byte[] { 6 });

        /// <summary>
        /// Messages that are involved in key exchange.
        /// </summary>
        public static IReadOnlyList<byte> KeyExchangeOffer = new ReadOnlyCollection<byte>(new byte[] { 10 });

        /// <summary>
        /// Messages that are involved in key exchange
        /// </summary>
        public static IReadOnlyList<byte> KeyExchangeResponse = new ReadOnlyCollection<byte>(new byte[] { 11 });

        /// <summary>
        /// Messages that are involved in key exchange
        /// </summary>
        public static IReadOnlyList<byte> KeyExchangeConfirmation = new ReadOnlyCollection<byte>(new byte[] { 12 });

        /// <summary>
        /// Messages that are involved in feature negotiation
        /// </summary>
        public static IReadOnlyList<byte> FeatureNegotiationOffer = new ReadOnlyCollection<byte>(new byte[] { 20 });

        /// <summary>
        /// Messages that are involved in feature negotiation
        /// </summary>
        public static IReadOnlyList<byte> FeatureNegotiationResponse = new ReadOnlyCollection<byte>(new byte[] { 21 });

        /// <summary>
        /// Messages that are involved in feature negotiation
        /// </summary>
        public static IReadOnlyList<byte> FeatureNegotiationConfirmation = new ReadOnlyCollection<byte>(new byte[] { 22 });

        /// <summary>
        /// Type codes are single bytes grouped by protocol stage, with unused gaps between groups
        /// (7 to 9, 13 to 19, 30 to 39). Peers match on these values, so changing one breaks
        /// interoperability. These three belong to the transfer description exchange.
        /// </summary>
        public static IReadOnlyList<byte> TransferDescriptionOffer = new ReadOnlyCollection<byte>(new byte[] { 23 });
        public static IReadOnlyList<byte> TransferDescriptionAnswer = new ReadOnlyCollection<byte>(new byte[] { 24 });
        public static IReadOnlyList<byte> TransferDescriptionRequest = new ReadOnlyCollection<byte>(new byte[] { 25 });

        /// <summary>
        /// ElementDescription carries an element ID as a ulong payload, built by
        /// MiscellaneousPackets.CreateElementDescription.
        /// </summary>
        public static IReadOnlyList<byte> ElementDescription = new ReadOnlyCollection<byte>(new byte[] { 26 });
        public static IReadOnlyList<byte> ElementConfirmation = new ReadOnlyCollection<byte>(new byte[] { 27 });
        /// <summary>
        /// Data packets are built one at a time by the caller, who marks each one continued or
        /// single.
        /// </summary>
        public static IReadOnlyList<byte> Data = new ReadOnlyCollection<byte>(new byte[] { 28 });
        /// <summary>
        /// The Goodbye payload is a ushort length followed by the text "GOODBYE".
        /// </summary>
        public static IReadOnlyList<byte> Goodbye = new ReadOnlyCollection<byte>(new byte[] { 29 });

        /// <summary>
        /// Pause and continue each come as a request/notification pair.
        /// </summary>
        public static IReadOnlyList<byte> PauseRequest = new ReadOnlyCollection<byte>(new byte[] { 40 });
        public static IReadOnlyList<byte> PauseNotification = new ReadOnlyCollection<byte>(new byte[] { 41 });
        public static IReadOnlyList<byte> ContinueRequest = new ReadOnlyCollection<byte>(new byte[] { 42 });
        public static IReadOnlyList<byte> ContinueNotification = new ReadOnlyCollection<byte>(new byte[] { 43 });

        /// <summary>
        /// The KeepAlive payload is 32 random bytes.
        /// </summary>
        public static IReadOnlyList<byte> KeepAlive = new ReadOnlyCollection<byte>(new byte[] { 44 });
    }
}
