// Stand-in for a router (an Internet Gateway Device), which these machines lack: answers SSDP searches,
// serves its description document and the WANIPConnection actions that stubs/Open.Nat sends, keeps
// port mappings in memory and prints each one added and deleted. It listens on 127.0.0.1 only.
// Usage: dotnet UpnpRouter.dll <external IP to report> [port, 1900 by default: UDP for SSDP, TCP for HTTP]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace UpnpRouter
{
    /// <summary>
    /// Answers SSDP searches that mention WANIPConnection or ssdp:all with a unicast reply pointing
    /// at description.xml, and serves that document for any HTTP GET. Every other request is read
    /// as a SOAP action named by the first element inside the Body. Mappings are stored as argument
    /// dictionaries, matched by protocol and external port, and guarded by a lock. Error replies
    /// carry status 500 with a UPnPError code.
    /// </summary>
    internal static class Program
    {
        private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";

        private static readonly List<Dictionary<string, string>> Mappings = new List<Dictionary<string, string>>();

        private static string ExternalIp = "";

        private static void Main(string[] Args)
        {
            if (Args.Length < 1)
            {
                Console.WriteLine("Usage: UpnpRouter <external IP> [port]");
                return;
            }
            ExternalIp = Args[0];
            int Port = Args.Length > 1 ? int.Parse(Args[1]) : 1900;
            string Base = "http://127.0.0.1:" + Port + "/";

            var Http = new HttpListener();
            Http.Prefixes.Add(Base);
            Http.Start();
            var Ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            Console.WriteLine("UPnP router stand-in: SSDP on 127.0.0.1:" + Port + ", description at " + Base + "description.xml, external IP " + ExternalIp);

            Task.Run(async () =>
            {
                while (true)
                {
                    var Search = await Ssdp.ReceiveAsync();
                    string Text = Encoding.ASCII.GetString(Search.Buffer);
                    if (!Text.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase) || !(Text.Contains("WANIPConnection") || Text.Contains("ssdp:all")))
                        continue;
                    byte[] Answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: " + ServiceType + "\r\nUSN: uuid:almebex-upnp-router::" + ServiceType + "\r\nLOCATION: " + Base + "description.xml\r\n\r\n");
                    await Ssdp.SendAsync(Answer, Answer.Length, Search.RemoteEndPoint);
                }
            });

            while (true)
            {
                var Context = Http.GetContext();
                try
                {
                    if (Context.Request.HttpMethod == "GET")
                        Reply(Context, 200, Description(Base));
                    else
                        Control(Context);
                }
                catch (Exception Error)
                {
                    Console.WriteLine("Request failed: " + Error.Message);
                    Reply(Context, 500, Fault(501, "Action Failed"));
                }
            }
        }

        private static string Description(string Base)
        {
            XNamespace Device = "urn:schemas-upnp-org:device-1-0";
            return new XDocument(new XElement(Device + "root",
                new XElement(Device + "device",
                    new XElement(Device + "deviceType", "urn:schemas-upnp-org:device:InternetGatewayDevice:1"),
                    new XElement(Device + "friendlyName", "Almebex UPnP router stand-in"),
                    new XElement(Device + "serviceList",
                        new XElement(Device + "service",
                            new XElement(Device + "serviceType", ServiceType),
                            new XElement(Device + "controlURL", "/control")))))).ToString();
        }

        private static void Control(HttpListenerContext Context)
        {
            string Body = new StreamReader(Context.Request.InputStream).ReadToEnd();
            XElement Call = XDocument.Parse(Body).Descendants().First(x => x.Name.LocalName == "Body").Elements().First();
            string Action = Call.Name.LocalName;
            Dictionary<string, string> Arguments = Call.Elements().ToDictionary(x => x.Name.LocalName, x => x.Value);
            var Result = new Dictionary<string, string>();

            lock (Mappings)
            {
                switch (Action)
                {
                    case "AddPortMapping":
                        // This stub silently replaces an entry with the same protocol and external
                        // port, whereas a gateway that follows the UPnP IGD specification answers
                        // 718 ConflictInMappingEntry when that mapping belongs to another internal
                        // client.
                        Mappings.RemoveAll(x => SameMapping(x, Arguments));
                        Mappings.Add(Arguments);
                        Console.WriteLine("Mapping added: " + Describe(Arguments));
                        break;

                    case "DeletePortMapping":
                        if (Mappings.RemoveAll(x => SameMapping(x, Arguments)) == 0)
                        {
                            Reply(Context, 500, Fault(714, "NoSuchEntryInArray"));
                            return;
                        }
                        Console.WriteLine("Mapping deleted: " + Arguments["NewProtocol"] + " " + Arguments["NewExternalPort"]);
                        break;

                    case "GetGenericPortMappingEntry":
                        int Index = int.Parse(Arguments["NewPortMappingIndex"]);
                        if (Index >= Mappings.Count)
                        {
                            Reply(Context, 500, Fault(713, "SpecifiedArrayIndexInvalid"));
                            return;
                        }
                        Result = Mappings[Index];
                        break;

                    case "GetExternalIPAddress":
                        Result["NewExternalIPAddress"] = ExternalIp;
                        break;

                    default:
                        Reply(Context, 500, Fault(401, "Invalid Action"));
                        return;
                }
            }

            string Values = string.Concat(Result.Select(x => "<" + x.Key + ">" + SecurityElement.Escape(x.Value) + "</" + x.Key + ">"));
            Reply(Context, 200, Envelope("<u:" + Action + "Response xmlns:u=\"" + ServiceType + "\">" + Values + "</u:" + Action + "Response>"));
        }

        private static bool SameMapping(Dictionary<string, string> Mapping, Dictionary<string, string> Arguments)
        {
            return Mapping["NewExternalPort"] == Arguments["NewExternalPort"] && string.Equals(Mapping["NewProtocol"], Arguments["NewProtocol"], StringComparison.OrdinalIgnoreCase);
        }

        private static string Describe(Dictionary<string, string> Mapping)
        {
            return Mapping["NewProtocol"] + " " + Mapping["NewExternalPort"] + " -> " + Mapping["NewInternalClient"] + ":" + Mapping["NewInternalPort"] + " (" + Mapping["NewPortMappingDescription"] + ")";
        }

        private static string Fault(int Code, string Description)
        {
            return Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + Code + "</errorCode><errorDescription>" + Description + "</errorDescription></UPnPError></detail></s:Fault>");
        }

        private static string Envelope(string Content)
        {
            return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + Content + "</s:Body></s:Envelope>";
        }

        private static void Reply(HttpListenerContext Context, int Status, string Text)
        {
            byte[] Data = Encoding.UTF8.GetBytes(Text);
            Context.Response.StatusCode = Status;
            Context.Response.ContentType = "text/xml; charset=\"utf-8\"";
            Context.Response.OutputStream.Write(Data, 0, Data.Length);
            Context.Response.Close();
        }
    }
}
