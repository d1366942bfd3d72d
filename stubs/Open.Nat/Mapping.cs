// Stand-in for the Open.Nat package (not served by NuGet here): a port mapping on a NAT device.
using System;
using System.Net;

namespace Open.Nat
{
    public enum Protocol
    {
        Tcp,
        Udp
    }

    public enum PortMapper
    {
        Upnp = 1,
        Pmp = 2
    }

    public class Mapping : IEquatable<Mapping>
    {
        public Protocol Protocol { get; }

        public int PrivatePort { get; }

        public int PublicPort { get; }

        public IPAddress PrivateIP { get; internal set; } = IPAddress.None;

        public IPAddress PublicIP { get; internal set; } = IPAddress.None;

        public int Lifetime { get; }

        public string Description { get; }

        /// <summary>
        /// A lifetime of 0 asks for a permanent mapping.
        /// </summary>
        public DateTime Expiration => Lifetime == 0 ? DateTime.MaxValue : Created.AddSeconds(Lifetime);

        private DateTime Created { get; } = DateTime.UtcNow;

        /// <summary>
        /// This stub checks no ranges, whereas Open.Nat's constructor throws for ports outside 0 to
        /// 65535 or a negative lifetime.
        /// </summary>
        public Mapping(Protocol Protocol, int PrivatePort, int PublicPort, int Lifetime, string Description)
        {
            this.Protocol = Protocol;
            this.PrivatePort = PrivatePort;
            this.PublicPort = PublicPort;
            this.Lifetime = Lifetime;
            this.Description = Description ?? string.Empty;
        }

        public bool Equals(Mapping? Other)
        {
            return Other != null && Protocol == Other.Protocol && PrivatePort == Other.PrivatePort && PublicPort == Other.PublicPort;
        }

        public override bool Equals(object? Other) => Equals(Other as Mapping);

        public override int GetHashCode() => HashCode.Combine(Protocol, PrivatePort, PublicPort);

        public override string ToString() => $"{Protocol} {PublicPort} -> {PrivateIP}:{PrivatePort} ({Description})";
    }

    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException() : base("No NAT device was found.")
        {
        }
    }

    public class MappingException : Exception
    {
        public int ErrorCode { get; }

        public MappingException(int ErrorCode, string Message) : base(Message)
        {
            this.ErrorCode = ErrorCode;
        }
    }
}
