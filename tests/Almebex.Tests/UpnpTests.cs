/*
 * Tests port mapping over UPnP against the UpnpRouter program. Each test instance starts the
 * router on a free loopback port and aims Open.Nat discovery at it through
 * OPEN_NAT_DISCOVERY_ENDPOINT. Dispose clears the variable and stops the router. Both the
 * library's UpnpMapper and the CLI's shared Upnp instance must add, list and release mappings.
 * They must also keep their record of a mapping when a release fails because discovery points at
 * an unused port. Further tests check the no-device error and run the listener with -u, both with
 * the router and with no device.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Almebex.Bcl.Utility.PortMapping;
using Almebex.Cli.Utility;
using Open.Nat;
using Xunit;

namespace Almebex.Tests
{
    /// <summary>
    /// UPnP against stubs/UpnpRouter, started on a free loopback port.
    /// </summary>
    public class UpnpTests : IDisposable
    {
        /// <summary>
        /// The router is given this address, and it is expected back from GetExternalIP and in the
        /// listener's output.
        /// </summary>
        private const string ExternalIp = "203.0.113.7";

        private readonly int Port = TransferTests.FreePort();
        private readonly CliProcess Router;

        private string Endpoint => "127.0.0.1:" + Port;

        public UpnpTests()
        {
            // The router receives the external address and its port as arguments. Waiting for its
            // first line ensures it is running before discovery is used.
            Router = new CliProcess("UpnpRouter.dll", AppContext.BaseDirectory, null, ExternalIp, Port.ToString());
            Router.WaitFor("UPnP router stand-in:");
            // Environment variables are process-wide, so the setting also reaches the mapping code
            // running inside this test process.
            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", Endpoint);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", null);
            Router.Dispose();
        }

        [Fact]
        public async Task UpnpMapperAddsAndReleasesItsMapping()
        {
            int MappedPort = TransferTests.FreePort();
            using var Mapper = new UpnpMapper();

            PortMap Map = await Mapper.AddMappingAsync(ProtocolType.Tcp, MappedPort, MappedPort, 5000);

            // The router echoes the description of the mapping. The listener test below expects a
            // different spelling of it.
            Router.WaitFor("Mapping added: TCP " + MappedPort + " -> 127.0.0.1:" + MappedPort + " (Project Almebex)");
            Assert.Equal(IPAddress.Loopback, Map.PrivateIp);
            Assert.Equal(new[] { Map }, Mapper.CreatedMappings);

            // Aiming discovery at an unused port makes the release fail. The mapping must stay
            // recorded so a later release can still remove it.
            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", "127.0.0.1:" + TransferTests.FreePort());
            await Assert.ThrowsAsync<NatDeviceNotFoundException>(() => Mapper.ReleaseAllAsync(1000));
            Assert.Equal(new[] { Map }, Mapper.CreatedMappings);
            // Restoring the router's endpoint lets the final release succeed and empty
            // CreatedMappings.
            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", Endpoint);

            await Mapper.ReleaseAllAsync(5000);

            Router.WaitFor("Mapping deleted: TCP " + MappedPort);
            Assert.Empty(Mapper.CreatedMappings);
        }

        [Fact]
        public void CliUpnpAddsListsReportsAndReleases()
        {
            int MappedPort = TransferTests.FreePort();

            // Upnp.Instance is one shared object, so its mappings persist between calls.
            // AddMapping returns the private address used for the mapping, which is loopback here.
            IPAddress Private = Upnp.Instance.AddMapping(Protocol.Tcp, MappedPort, MappedPort, 5000);

            Assert.Equal(IPAddress.Loopback, Private);
            Assert.Contains(Upnp.Instance.GetAllMappings(5000), x => x.PublicPort == MappedPort && x.PrivateIP.Equals(IPAddress.Loopback));
            Assert.Equal(IPAddress.Parse(ExternalIp), Upnp.Instance.GetExternalIP(5000));

            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", "127.0.0.1:" + TransferTests.FreePort());
            // Here the failed release surfaces as AggregateException, unlike the async mapper's
            // NatDeviceNotFoundException above.
            Assert.Throws<AggregateException>(() => Upnp.Instance.ReleaseAll(1000));
            Assert.Contains(Upnp.Instance.CreatedMappings, x => x.PublicPort == MappedPort);
            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", Endpoint);

            Upnp.Instance.ReleaseAll(5000);

            Router.WaitFor("Mapping deleted: TCP " + MappedPort);
            Assert.Empty(Upnp.Instance.CreatedMappings);
            // After the release, the router itself lists no mappings, not only the local record.
            Assert.Empty(Upnp.Instance.GetAllMappings(5000));
        }

        [Fact]
        public async Task NoDeviceAnsweringIsReported()
        {
            // No router listens on this port, so discovery finds nothing. Dispose still clears the
            // variable afterwards.
            Environment.SetEnvironmentVariable("OPEN_NAT_DISCOVERY_ENDPOINT", "127.0.0.1:" + TransferTests.FreePort());
            using var Mapper = new UpnpMapper();

            await Assert.ThrowsAsync<NatDeviceNotFoundException>(() => Mapper.AddMappingAsync(ProtocolType.Tcp, 4000, 4000, 1000));
        }

        [Fact]
        public void ListenWithUpnpMapsTransfersAndReleases()
        {
            string File = Path.Combine(TransferTests.NewFolder(), "file.bin");
            System.IO.File.WriteAllBytes(File, TransferTests.RandomBytes(20_000));
            string SaveDir = TransferTests.NewFolder();
            // No parameter file is used, discovery is aimed at this test's router, and -u is
            // appended to the listener's arguments.
            using var Peers = new TransferTests.Peers(null, Endpoint, "-u");

            // The listener prints the address the router reports as its external one.
            Peers.Listener.WaitFor("External IP: " + ExternalIp);
            Router.WaitFor("Mapping added: TCP " + Peers.Port + " -> 127.0.0.1:" + Peers.Port + " (ProjectAlmebex)");
            using (var Initiator = Peers.Initiate(File))
            {
                Peers.Trust(Initiator);
                Peers.Accept(SaveDir);
                Initiator.WaitFor("Transfer finished, elapsed time:");
            }
            Peers.Listener.WaitFor("Continue listening? [y / N]");
            Peers.Listener.WriteLine("n");

            // Ending the listener releases its mapping, which the router reports as a deletion.
            Router.WaitFor("Mapping deleted: TCP " + Peers.Port);
            Assert.Equal(System.IO.File.ReadAllBytes(File), System.IO.File.ReadAllBytes(Path.Combine(SaveDir, "file.bin")));
        }

        [Fact]
        public void ListenWithUpnpAndNoDeviceEnds()
        {
            string AppDir = CertificateTests.GenerateCertificate("Bob", "bob");
            // Discovery is aimed at an unused port, so no UPnP device answers the listener started
            // with -u.
            using var Listener = new CliProcess("Almebex.Cli.dll", AppDir, "127.0.0.1:" + TransferTests.FreePort(), "listen", "-u", "-p", TransferTests.FreePort().ToString());
            Listener.WriteLine("bob");
            Listener.WriteLine("bob");

            // The listener is expected to exit on its own once no device is found, without any
            // further input.
            Listener.WaitForExit(60_000);

            Assert.Contains("Could not find UPNP device.", Listener.Text);
        }
    }
}
