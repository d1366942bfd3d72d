/*
 * Creates and removes NAT port mappings on a device found by discovery of the given mapper type,
 * and remembers the ones it created so they can be released later or on Dispose. Every operation
 * that talks to the device runs discovery again with its own timeout. Two lists are kept in step
 * under Sync: the library's Mapping objects, which are used to delete a mapping on the device, and
 * their PortMap wrappers, which are exposed through CreatedMappings. Entries are added only after
 * the device accepts a mapping and removed only after it deletes one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Threading.Tasks;

using Open.Nat;

using Almebex.Bcl.Logging;

namespace Almebex.Bcl.Utility.PortMapping
{
    public abstract class AbstractMapper : IDisposable
    {
        protected object Sync { get; }

        protected List<Mapping> Mappings { get; }

        protected List<PortMap> WriteableMappings { get; }

        protected PortMapper Type { get; }

        /// <summary>
        /// This is a live read-only view of WriteableMappings rather than a snapshot, so it changes
        /// as mappings are added and released.
        /// </summary>
        public IReadOnlyCollection<PortMap> CreatedMappings { get; }

        protected AbstractMapper(PortMapper Type)
        {
            this.Sync = new object();

            this.Mappings = new List<Mapping>();
            this.WriteableMappings = new List<PortMap>();
            this.CreatedMappings = new ReadOnlyCollection<PortMap>(this.WriteableMappings);

            this.Type = Type;
        }

        /// <summary>
        /// Timeout is in milliseconds, because it becomes the delay of a CancellationTokenSource in
        /// GetDeviceAsync.
        /// </summary>
        public async Task<PortMap> AddMappingAsync(ProtocolType Protocol, int ExternalPort, int InternalPort, int Timeout, int Lifetime = 86400, string Description = "Project Almebex")
        {
            var Device = await GetDeviceAsync(Timeout).ConfigureAwait(false);

            Open.Nat.Protocol ActualProtocol;
            // The protocol is checked only after discovery, so an unsupported value still waits
            // for a device before it throws.
            if (Protocol == ProtocolType.Tcp)
                ActualProtocol = Open.Nat.Protocol.Tcp;
            else if (Protocol == ProtocolType.Udp)
                ActualProtocol = Open.Nat.Protocol.Udp;
            else
                throw new ArgumentException("An unsupported protocol type was specified.", nameof(Protocol));

            // InternalPort fills the private-port slot and ExternalPort fills the public one.
            var Map = new Mapping(ActualProtocol,
                InternalPort,
                ExternalPort,
                Lifetime,
                Description);

            await Device.CreatePortMapAsync(Map).ConfigureAwait(false);

            var Wrapper = new PortMap(Map);

            lock (this.Sync)
            {
                this.Mappings.Add(Map);
                this.WriteableMappings.Add(Wrapper);
            }

            Logger.Log(this, LogLevel.Information, "Port map added: " + Wrapper, "AddMappingAsync");

            return Wrapper;
        }
        
        public async Task ReleaseAsync(PortMap Map, int Timeout)
        {
            Mapping ToRelease;
            lock (this.Sync)
            {
                // Matches by PortMap.Equals, which compares ports, addresses, protocol and
                // expiration but not the description.
                ToRelease = this.Mappings.Find(x => Map.Equals(x));
            }

            if (ToRelease == null)
                throw new ArgumentException("The provided mapping is not managed by this instance of the mapper.");

            var Device = await GetDeviceAsync(Timeout).ConfigureAwait(false);

            await Device.DeletePortMapAsync(ToRelease).ConfigureAwait(false);

            lock (this.Sync)
            {
                this.Mappings.Remove(ToRelease);
                // Removal uses value equality, so the caller's PortMap need not be the same
                // instance as the stored one.
                this.WriteableMappings.Remove(Map);
            }

            Logger.Log(this, LogLevel.Information, "Port map released: " + ToRelease, "ReleaseAsync");
        }

        public async Task ReleaseAllAsync(int Timeout)
        {
            List<Mapping> ClonedMaps;
            lock (this.Sync)
            {
                // Works on a copy, so the lock is not held across awaits.
                ClonedMaps = new List<Mapping>(this.Mappings);
            }

            if (ClonedMaps.Count == 0)
                return;

            var Exceptions = new List<Exception>();

            var Device = await GetDeviceAsync(Timeout).ConfigureAwait(false);
            // The device's mappings are read once, before any delete, and are used later to decide
            // whether a failed delete is reported.
            var AllMappings = await Device.GetAllMappingsAsync().ConfigureAwait(false);

            foreach (var Map in ClonedMaps)
            {
                try 
                {
                    await Device.DeletePortMapAsync(Map).ConfigureAwait(false);

                    lock (this.Sync)
                    {
                        this.Mappings.Remove(Map);
                        this.WriteableMappings.Remove(new PortMap(Map));
                    }
                }
                catch (Exception Error)
                {
                    var Wrapped = new PortMap(Map);

                    // A failed delete is reported only if the device listed an equal mapping
                    // beforehand. Otherwise the failure is ignored, and the mapping stays in the
                    // local lists.
                    if (AllMappings.Any(x => Wrapped.Equals(x)))
                        Exceptions.Add(new PortMappingException("Failed to remove mapping: " + Map.PublicPort + "->" + Map.PrivateIP + ":" + Map.PrivatePort, Error));
                }
            }

            Logger.Log(this, LogLevel.Information, "Released all port mappings.", "ReleaseAllAsync");

            // A single failure is wrapped directly, and several are wrapped in an
            // AggregateException. The log line above is written whether or not any delete failed.
            if (Exceptions.Count == 1)
                throw new PortMappingException("A port mapping failed to release.", Exceptions[0]);
            else if(Exceptions.Count > 0)
                throw new PortMappingException("Multiple port mappings failed to release.", new AggregateException(Exceptions));
        }

        protected async Task<NatDevice> GetDeviceAsync(int Timeout)
        {
            // The source cancels discovery after Timeout milliseconds and is disposed once
            // discovery returns.
            using (var Source = new CancellationTokenSource(Timeout))
            {
                var Discoverer = new NatDiscoverer();
                return await Discoverer.DiscoverDeviceAsync(this.Type, Source).ConfigureAwait(false);
            }
        }

        protected virtual void Dispose(bool Disposing)
        {
            // A false argument returns without releasing anything.
            if (!Disposing)
                return;

            try
            {
                // Waits synchronously, and 1000 is the discovery timeout in milliseconds. Only
                // PortMappingException is caught and logged, so any other exception type
                // propagates out of Dispose.
                ReleaseAllAsync(1000).GetAwaiter().GetResult();
            }
            catch (PortMappingException Error)
            {
                Logger.Log(this, LogLevel.Error, "The port mapper was disposed but some mappings could not be release.", Error, "Dispose");
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
