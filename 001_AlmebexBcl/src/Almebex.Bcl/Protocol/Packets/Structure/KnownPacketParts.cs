/*
 * Names the keys that packet structures and RawPacket use to look up part layouts and stored part
 * data; each is a constant string matched by value.
 */
namespace Almebex.Bcl.Protocol.Packets.Structure
{
    public static  class KnownPacketParts
    {
        public static string Sequence => "PP-ALMEBEX-SEQUENCE";
        public static string Mac => "PP-ALMEBEX-MAC";
        public static string MacBase => "PP-ALMEBEX-MACBASE";
        public static string Type => "PP-ALMEBEX-TYPE";
        public static string Payload => "PP-ALMEBEX-PAYLOAD";
        public static string PlainData => "PP-ALMEBEX-PLAINDATA";
        public static string EncryptedData => "PP-ALMEBEX-ENCRYPTEDDATA";
        public static string Full => "PP-FULL";
    }
}
