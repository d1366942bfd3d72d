// Stand-in for the Open.Nat package (not served by NuGet here): the WANIPConnection SOAP actions of a found device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Open.Nat
{
    public class NatDevice
    {
        private const int SpecifiedArrayIndexInvalid = 713;

        private Uri ControlUrl { get; }

        private string ServiceType { get; }

        internal NatDevice(Uri ControlUrl, string ServiceType)
        {
            this.ControlUrl = ControlUrl;
            this.ServiceType = ServiceType;
        }

        public async Task CreatePortMapAsync(Mapping Mapping)
        {
            Mapping.PrivateIP = GetLocalAddress();
            // The stub sends one AddPortMapping request and passes any failure on, whereas
            // Open.Nat retries some refusals, such as error 725, with a lifetime of 0.
            await InvokeAsync("AddPortMapping",
                ("NewRemoteHost", ""),
                ("NewExternalPort", Mapping.PublicPort.ToString()),
                ("NewProtocol", Mapping.Protocol.ToString().ToUpperInvariant()),
                ("NewInternalPort", Mapping.PrivatePort.ToString()),
                ("NewInternalClient", Mapping.PrivateIP.ToString()),
                ("NewEnabled", "1"),
                ("NewPortMappingDescription", Mapping.Description),
                ("NewLeaseDuration", Mapping.Lifetime.ToString())).ConfigureAwait(false);
        }

        public async Task DeletePortMapAsync(Mapping Mapping)
        {
            await InvokeAsync("DeletePortMapping",
                ("NewRemoteHost", ""),
                ("NewExternalPort", Mapping.PublicPort.ToString()),
                ("NewProtocol", Mapping.Protocol.ToString().ToUpperInvariant())).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Mapping>> GetAllMappingsAsync()
        {
            var Mappings = new List<Mapping>();

            // Listing ends only on error 713; Open.Nat also takes other codes, such as 714, as the
            // end of the list, while here they escape as MappingException.
            for (var Index = 0; ; Index++)
            {
                Dictionary<string, string> Entry;
                try
                {
                    Entry = await InvokeAsync("GetGenericPortMappingEntry", ("NewPortMappingIndex", Index.ToString())).ConfigureAwait(false);
                }
                catch (MappingException Error) when (Error.ErrorCode == SpecifiedArrayIndexInvalid)
                {
                    return Mappings;
                }

                var Protocol = string.Equals(Entry["NewProtocol"], "UDP", StringComparison.OrdinalIgnoreCase) ? Open.Nat.Protocol.Udp : Open.Nat.Protocol.Tcp;
                Mappings.Add(new Mapping(Protocol, int.Parse(Entry["NewInternalPort"]), int.Parse(Entry["NewExternalPort"]), int.Parse(Entry["NewLeaseDuration"]), Entry["NewPortMappingDescription"])
                {
                    PrivateIP = IPAddress.Parse(Entry["NewInternalClient"])
                });
            }
        }

        public async Task<IPAddress> GetExternalIPAsync()
        {
            var Result = await InvokeAsync("GetExternalIPAddress").ConfigureAwait(false);
            return IPAddress.Parse(Result["NewExternalIPAddress"]);
        }

        /// <summary>
        /// The address of this host on the route towards the device.
        /// </summary>
        private IPAddress GetLocalAddress()
        {
            using var Socket = new Socket(SocketType.Dgram, ProtocolType.Udp);
            Socket.Connect(ControlUrl.Host, ControlUrl.Port);
            return ((IPEndPoint) Socket.LocalEndPoint!).Address.MapToIPv4();
        }

        private async Task<Dictionary<string, string>> InvokeAsync(string Action, params (string Name, string Value)[] Arguments)
        {
            XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace Service = ServiceType;
            var Envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(Soap + "Body",
                    new XElement(Service + Action, new XAttribute(XNamespace.Xmlns + "u", Service),
                        Arguments.Select(Argument => new XElement(Argument.Name, Argument.Value))))));

            using var Http = new HttpClient();
            using var Content = new StringContent(Envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
            Content.Headers.Add("SOAPACTION", "\"" + ServiceType + "#" + Action + "\"");

            using var Response = await Http.PostAsync(ControlUrl, Content).ConfigureAwait(false);
            var Answer = XDocument.Parse(await Response.Content.ReadAsStringAsync().ConfigureAwait(false));

            if (!Response.IsSuccessStatusCode)
            {
                var Code = Answer.Descendants().FirstOrDefault(Element => Element.Name.LocalName == "errorCode")?.Value;
                var Description = Answer.Descendants().FirstOrDefault(Element => Element.Name.LocalName == "errorDescription")?.Value;
                throw new MappingException(int.TryParse(Code, out var Number) ? Number : (int) Response.StatusCode, Action + " failed: " + (Description ?? Response.ReasonPhrase));
            }

            var Body = Answer.Descendants().First(Element => Element.Name.LocalName == Action + "Response");
            return Body.Elements().ToDictionary(Element => Element.Name.LocalName, Element => Element.Value);
        }
    }
}
