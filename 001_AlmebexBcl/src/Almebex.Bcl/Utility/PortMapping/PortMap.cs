/*
 * Describes one port forwarding: the public and private address and port, the protocol, a
 * description and the expiration. The constructors are internal and build an instance from the
 * port-mapping library's Mapping, accepting only TCP and UDP. Equality is by value and leaves out
 * Description. An internal overload compares directly against a Mapping, so a stored Mapping can
 * be found from a wrapper.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Open.Nat;

namespace Almebex.Bcl.Utility.PortMapping
{
    public class PortMap : IEquatable<PortMap>
    {
        public int PrivatePort { get; }

        public int PublicPort { get; }

        public IPAddress PrivateIp { get; }

        public IPAddress PublicIp { get; }

        public string Description { get; }

        public ProtocolType Protocol { get; }

        public DateTime Expiration { get; }

        internal PortMap(int PrivatePort, int PublicPort, IPAddress PrivateIp, IPAddress PublicIp, string Description, ProtocolType Protocol, DateTime Expiration)
        {
            // Any protocol other than TCP or UDP throws ArgumentException, and a null address or
            // description throws ArgumentNullException.
            switch (Protocol)
            {
                case ProtocolType.Tcp:
                case ProtocolType.Udp:
                    this.PrivatePort = PrivatePort;
                    this.PublicPort = PublicPort;
                    this.PrivateIp = PrivateIp ?? throw new ArgumentNullException(nameof(PrivateIp));
                    this.PublicIp = PublicIp ?? throw new ArgumentNullException(nameof(PublicIp));
                    this.Description = Description ?? throw new ArgumentNullException(nameof(Description));
                    this.Protocol = Protocol;
                    this.Expiration = Expiration;
                    break;
                default:
                    throw new ArgumentException("An unsupported protocol type was specified.", nameof(Protocol));
            }
        }

        /// <summary>
        /// Any Mapping protocol other than UDP becomes TCP here.
        /// </summary>
        internal PortMap(Mapping Map) : this(Map.PrivatePort, Map.PublicPort, Map.PrivateIP, Map.PublicIP, Map.Description, Map.Protocol == Open.Nat.Protocol.Udp ? ProtocolType.Udp : ProtocolType.Tcp, Map.Expiration)
        {
        }

        internal bool Equals(Mapping Other)
        {
            if (ReferenceEquals(Other, null)) return false;

            // The two protocol enums count as equal only when both are TCP or both are UDP.
            return this.PrivatePort == Other.PrivatePort && this.PublicPort == Other.PublicPort && this.PrivateIp.Equals(Other.PrivateIP) && this.PublicIp.Equals(Other.PublicIP) &&
                       ((this.Protocol == ProtocolType.Tcp && Other.Protocol == Open.Nat.Protocol.Tcp) || (this.Protocol == ProtocolType.Udp && Other.Protocol == Open.Nat.Protocol.Udp)) && this.Expiration.Equals(Other.Expiration);
        }

        public bool Equals(PortMap Other)
        {
            if (ReferenceEquals(Other, null)) return false;

            return this.PrivatePort == Other.PrivatePort && this.PublicPort == Other.PublicPort && this.PrivateIp.Equals(Other.PrivateIp) && this.PublicIp.Equals(Other.PublicIp) &&
                       this.Protocol == Other.Protocol && this.Expiration.Equals(Other.Expiration);
        }

        public override bool Equals(object Other)
        {
            return Other is PortMap Map && this.Equals(Map);
        }

        public override int GetHashCode()
        {
            // PrivatePort is one of the fields compared by Equals, so equal maps always get equal
            // hashes.
            return this.PrivatePort.GetHashCode();
        }

        public override string ToString()
        {
            return "Port mapping, " + this.Description + ", " + this.PublicIp + ":" + this.PublicPort + " -> " + this.PrivateIp + ":" + this.PrivatePort;
        }

        public static bool operator ==(PortMap First, PortMap Second)
        {
            // Two nulls are equal, and null never equals a non-null map; otherwise the comparison
            // defers to Equals.
            if (ReferenceEquals(First, null)) return ReferenceEquals(Second, null);

            return First.Equals(Second);
        }

        public static bool operator !=(PortMap First, PortMap Second)
        {
            return !(First == Second);
        }
    }
}
