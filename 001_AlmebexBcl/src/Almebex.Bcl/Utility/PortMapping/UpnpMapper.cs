/*
 * Port mapper that finds its device through UPnP discovery; all of its behaviour comes from the
 * base class.
 */
using System.Net.Sockets;

using Open.Nat;

namespace Almebex.Bcl.Utility.PortMapping
{
    public class UpnpMapper : AbstractMapper
    {
        public UpnpMapper() : base(PortMapper.Upnp)
        {
        }
    }
}
