// Stand-in for the Open.Nat package (not served by NuGet here): finds an Internet Gateway Device by SSDP.
// OPEN_NAT_DISCOVERY_ENDPOINT ("host:port") sets where the search is sent; by default the SSDP multicast group.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Open.Nat
{
    /// <summary>
    /// Sends one SSDP search for each listed WAN service type, then reads replies until one has a
    /// LOCATION whose description lists such a service, and returns its control URL as a NatDevice.
    /// Cancellation, HTTP or socket errors become NatDeviceNotFoundException.
    /// </summary>
    public class NatDiscoverer
    {
        private const string DefaultEndpoint = "239.255.255.250:1900";

        private static readonly string[] ServiceTypes =
        {
            "urn:schemas-upnp-org:service:WANIPConnection:1",
            "urn:schemas-upnp-org:service:WANIPConnection:2",
            "urn:schemas-upnp-org:service:WANPPPConnection:1"
        };

        /// <summary>
        /// This stub ignores the PortMapper argument and searches by UPnP only, whereas Open.Nat
        /// uses it to pick UPnP, PMP or both.
        /// </summary>
        public async Task<NatDevice> DiscoverDeviceAsync(PortMapper PortMapper, CancellationTokenSource CancellationTokenSource)
        {
            var Token = CancellationTokenSource.Token;
            var Target = IPEndPoint.Parse(Environment.GetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT") ?? DefaultEndpoint);
            using var Client = new UdpClient(Target.AddressFamily);
            Client.Client.Bind(new IPEndPoint(IPAddress.Loopback.Equals(Target.Address) ? IPAddress.Loopback : IPAddress.Any, 0));

            try
            {
                foreach (var ServiceType in ServiceTypes)
                {
                    var Search = "M-SEARCH * HTTP/1.1\r\nHOST: " + Target + "\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + ServiceType + "\r\n\r\n";
                    var Bytes = Encoding.ASCII.GetBytes(Search);
                    await Client.SendAsync(Bytes, Bytes.Length, Target).ConfigureAwait(false);
                }

                while (true)
                {
                    var Received = await Client.ReceiveAsync(Token).ConfigureAwait(false);
                    var Location = ReadHeader(Encoding.ASCII.GetString(Received.Buffer), "LOCATION");
                    if (Location == null)
                        continue;

                    var Device = await ReadDescriptionAsync(new Uri(Location), Token).ConfigureAwait(false);
                    if (Device != null)
                        return Device;
                }
            }
            catch (OperationCanceledException)
            {
                throw new NatDeviceNotFoundException();
            }
            catch (Exception Error) when (Error is HttpRequestException || Error is SocketException)
            {
                throw new NatDeviceNotFoundException();
            }
        }

        private static string? ReadHeader(string Response, string Name)
        {
            return Response.Split("\r\n")
                .Where(Line => Line.StartsWith(Name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(Line => Line.Substring(Name.Length + 1).Trim())
                .FirstOrDefault();
        }

        private static async Task<NatDevice?> ReadDescriptionAsync(Uri Location, CancellationToken Token)
        {
            using var Http = new HttpClient();
            var Description = XDocument.Parse(await Http.GetStringAsync(Location, Token).ConfigureAwait(false));

            foreach (var Service in Description.Descendants().Where(Element => Element.Name.LocalName == "service"))
            {
                var Type = Service.Elements().FirstOrDefault(Element => Element.Name.LocalName == "serviceType")?.Value.Trim();
                var Control = Service.Elements().FirstOrDefault(Element => Element.Name.LocalName == "controlURL")?.Value.Trim();

                if (Type != null && Control != null && ServiceTypes.Contains(Type))
                    return new NatDevice(new Uri(Location, Control), Type);
            }

            return null;
        }
    }
}
