/*
 * Runs the library's initiator and listener transfer contexts against each other over loopback TCP
 * in one process, without the CLI. Each side gets its own store with one own ECDSA P-521
 * certificate, plus a truster that answers Trusted for every certificate, pooled arrays and
 * default technical settings. The initiator sends one in-memory file with ID 1. Approver decides
 * whether to accept and keeps what arrives in memory streams keyed by element ID. The tests
 * compare those streams, the stages and the faults afterwards.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.Initiation;
using Almebex.Bcl.HighLevel.Transfer;
using Almebex.Bcl.HighLevel.Utility;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.KeyDerivation.Argon2;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Utility.Arrays;
using Xunit;

namespace Almebex.Tests
{
    /// <summary>
    /// The library's HighLevel contexts, with what their callers hand in.
    /// </summary>
    public class HighLevelTransferTests
    {
        private sealed class TrustAll : ICertificateTruster
        {
            /// <summary>
            /// Every certificate is reported as Trusted, so the two stores need no certificates of
            /// each other.
            /// </summary>
            public Task<CertificateTrustResult> IsTrustedAsync(ICertificate Certificate) => Task.FromResult(CertificateTrustResult.Trusted);
        }

        private sealed class Approver : ITransferApprover
        {
            public readonly bool Accept;
            public readonly Dictionary<ulong, MemoryStream> Received = new Dictionary<ulong, MemoryStream>();

            public Approver(bool Accept) => this.Accept = Accept;

            public Task<(bool accepted, IReadOnlyDictionary<ulong, Stream> Streams)> TryAcceptTransferAsync(ITransferDescription Description, CancellationToken Cancel)
            {
                // A stream is opened only for file elements. The answer carries Accept together
                // with these streams, even when Accept is false.
                var Streams = new Dictionary<ulong, Stream>();
                foreach (var Element in Description.Elements.Values)
                    if (Element.Type == ElementType.File)
                        Streams[Element.ID] = Received[Element.ID] = new MemoryStream();
                return Task.FromResult<(bool, IReadOnlyDictionary<ulong, Stream>)>((Accept, Streams));
            }
        }

        private static async Task<FactoryCatalog> CreateFactoriesAsync(string Name)
        {
            var Container = XmlStorageContainer.CreateWithArgon2(new Argon2Parameters(1, 64, 1, Argon2Type.id, new byte[16]), Path.Combine(TransferTests.NewFolder(), "CertStorage.xml"));
            // The name also serves as the store password.
            await Container.InitializeAsync(new CertificateTests.FixedPassword(Name), CancellationToken.None);
            var Manager = new CertificateStorageManager(new AlmebexCertificateFactory(), Container, new TrustAll());
            // AddOwn comes after InitializeAsync; before it the store throws, as CertificateTests
            // checks.
            Manager.AddOwn(new AlmebexCertificateFactory().Generate(Name, DateTime.Now.AddYears(1), CertificateFlag.Almebex, AsymmetricAuthenticationFlag.EcDsaSha256P521));
            var ArrayFactory = new PooledArrayFactory(ArrayPool<byte>.Shared);
            // The one manager is passed as both of the first two catalog arguments.
            return new FactoryCatalog(Manager, Manager, new AlmebexCertificateFactory(), new CipherFactory(ArrayFactory), ArrayFactory);
        }

        private static async Task<(InitiatorTransferContext Initiator, ListenerTransferContext Listener)> RunAsync(byte[] Data, Approver Approver)
        {
            int Port = TransferTests.FreePort();
            // The listener is created before the initiator starts, so the initiator's connection
            // finds the port already open.
            var Listening = new Listener(IPAddress.Loopback, Port);
            var Description = new TransferDescription("Data");
            // Element ID 1 must match the key of the stream dictionary below and Received[1]. The
            // size is Data.Length in bytes.
            Description.AddElement(new TransferElement("file.bin", 1, 0, (ulong)Data.Length, 0, ElementType.File));
            var Initiator = new InitiatorTransferContext(() => InitiatorTransferContext.CreateCommunicatorFromIpAsync(IPAddress.Loopback, Port),
                Description, TechnicalSettingCatalog.CreateDefault(), await CreateFactoriesAsync("Alice"),
                new Dictionary<ulong, Stream> { [1] = new MemoryStream(Data) }, CancellationToken.None);
            Task InitiatorRun = Initiator.RunAsync();
            var Listener = new ListenerTransferContext(await Listening.GetNextConnectionAsync(), Approver,
                TechnicalSettingCatalog.CreateDefault(), await CreateFactoriesAsync("Bob"), CancellationToken.None);

            // WaitAsync limits the whole exchange to two minutes, so a hang fails the test instead
            // of blocking it.
            await Task.WhenAll(InitiatorRun, Listener.RunAsync()).WaitAsync(TimeSpan.FromMinutes(2));
            Listening.Stop();
            return (Initiator, Listener);
        }

        [Fact]
        public async Task ContextsTransferAFile()
        {
            byte[] Data = TransferTests.RandomBytes(150_000);
            var Approver = new Approver(true);

            var (Initiator, Listener) = await RunAsync(Data, Approver);

            Assert.Null(Initiator.Fault);
            Assert.Null(Listener.Fault);
            Assert.Equal(TransferStage.Completed, Initiator.CurrentStage);
            Assert.Equal(TransferStage.Completed, Listener.CurrentStage);
            Assert.Equal("Bob", Initiator.OtherCertificate.ClientName);
            Assert.Equal(Data, Approver.Received[1].ToArray());
            // CompletedSize counts bytes, and CompletedPercentage is a fraction, so a full
            // transfer gives 1.0.
            Assert.Equal((ulong)Data.Length, Listener.Reporter.CompletedSize);
            Assert.Equal(1.0, Listener.Reporter.CompletedPercentage);
        }

        [Fact]
        public async Task RefusingApproverEndsBothSides()
        {
            // A refusal ends both sides normally: each stops in Refused and has no Fault.
            var (Initiator, Listener) = await RunAsync(TransferTests.RandomBytes(1000), new Approver(false));

            Assert.Equal(TransferStage.Refused, Initiator.CurrentStage);
            Assert.Equal(TransferStage.Refused, Listener.CurrentStage);
            Assert.Null(Initiator.Fault);
            Assert.Null(Listener.Fault);
        }
    }
}
