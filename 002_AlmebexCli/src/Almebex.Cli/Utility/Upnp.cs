/*
 * Tracks the UPnP port mappings this program opens on a NAT router, using Open.Nat. Each public
 * operation first discovers the router again through GetDeviceAsync, within the caller's timeout,
 * and then acts on that device. A mapping joins the shared createdMappings list only after the
 * router accepts it, and it leaves the list only after a delete succeeds. The Sync lock guards
 * every list change, and each async method has a blocking twin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Open.Nat;

namespace Almebex.Cli.Utility;

public class Upnp
{
    /// <summary>
    /// Created on the first read and reused after that, so all callers share one list of created
    /// mappings.
    /// </summary>
    public static Upnp Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new Upnp();
            }
            return instance;
        }
    }
    
    /// <summary>
    /// Wraps the live list instead of copying it, so later adds and removes show through the
    /// returned view.
    /// </summary>
    public IReadOnlyCollection<Mapping> CreatedMappings => new ReadOnlyCollection<Mapping>(createdMappings);
    private Upnp()
    {
        createdMappings = new List<Mapping>();
        Sync = new object();
    }
    public IPAddress GetExternalIP(int Timeout)
    {
        return GetExternalIPAsync(Timeout).Result;
    }

    public async Task<IPAddress> GetExternalIPAsync(int Timeout)
    {
        var discovered = await GetDeviceAsync(Timeout).ConfigureAwait(false);
        return await discovered.GetExternalIPAsync().ConfigureAwait(false);
    }

    public IEnumerable<Mapping> GetAllMappings(int Timeout)
    {
        return GetAllMappingsAsync(Timeout).Result;
    }

    public async Task<IEnumerable<Mapping>> GetAllMappingsAsync(int Timeout)
    {
        var discovered = await GetDeviceAsync(Timeout).ConfigureAwait(false);
        return await discovered.GetAllMappingsAsync().ConfigureAwait(false);
    }
    
    public IPAddress AddMapping(Protocol Protocol, int ExternalPort, int InternalPort, int Timeout)
    {
        return AddMappingAsync(Protocol, ExternalPort, InternalPort, Timeout).Result;
    }
    public async Task<IPAddress> AddMappingAsync(Protocol Protocol, int ExternalPort, int InternalPort, int Timeout)
    {
        var discovered = await GetDeviceAsync(Timeout).ConfigureAwait(false);
        // Open.Nat takes the private port before the public one, so InternalPort is the local side
        // of the mapping.
        var Map = new Mapping(Protocol, InternalPort, ExternalPort, 0, "ProjectAlmebex");
        await discovered.CreatePortMapAsync(Map).ConfigureAwait(false);
        // Runs only after CreatePortMapAsync returns, so a rejected mapping is never recorded;
        // Contains stops a repeat add from recording it twice.
        lock (Sync)
        {
            if (!createdMappings.Contains(Map))
            {
                createdMappings.Add(Map);
            }
        }
        return Map.PrivateIP;
    }
    
    public void ReleaseMapping(Mapping ToRelease, int Timeout)
    {
        ReleaseMappingAsync(ToRelease, Timeout).Wait();
    }
    public async Task ReleaseMappingAsync(Mapping ToRelease, int Timeout)
    {
        var discovered = await GetDeviceAsync(Timeout).ConfigureAwait(false);
        await discovered.DeletePortMapAsync(ToRelease).ConfigureAwait(false);
        lock (Sync)
        {
            if (createdMappings.Contains(ToRelease))
            {
                createdMappings.Remove(ToRelease);
            }
        }
    }
    
    public void ReleaseAll(int Timeout)
    {
        ReleaseAllAsync(Timeout).Wait();
    }
    public async Task ReleaseAllAsync(int Timeout)
    {
        List<Mapping> cloned;
        lock (Sync)
        {
            cloned = new List<Mapping>(createdMappings);
        }

        // With nothing recorded, it returns before discovery, so no network wait happens.
        if (cloned.Count == 0)
        {
            return;
        }
        var discovered = await GetDeviceAsync(Timeout).ConfigureAwait(false);
        // Reads the router's table before deleting, to judge later whether a failed delete
        // matters.
        var mappings = await GetAllMappingsAsync(Timeout).ConfigureAwait(false);
        var exceptions = new List<Exception>();
        foreach (var Map in cloned)
        {
            try
            {
                await discovered.DeletePortMapAsync(Map).ConfigureAwait(false);
                lock (Sync)
                {
                    createdMappings.Remove(Map);
                }
            }
            catch (Exception ex)
            {
                // A failure counts only if the router listed that mapping; either way, the mapping
                // stays recorded for a later attempt.
                if (mappings.Contains(Map))
                {
                    exceptions.Add(new Exception($"Failed to remove mapping: {Map.PublicPort}->{Map.PrivateIP}:{Map.PrivatePort}", ex));
                }
            }
        }

        if (exceptions.Count > 0)
        {
            // Thrown only after every recorded mapping has been tried.
            throw new AggregateException("Some UPNP mappings failed to release.", exceptions);
        }
    }
    private async Task<NatDevice> GetDeviceAsync(int Timeout)
    {
        var discoverer = new NatDiscoverer();
        // The timeout is in milliseconds; when it runs out, discovery is cancelled.
        using var cts = new CancellationTokenSource(Timeout);
        return await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cts).ConfigureAwait(false);
    }
    private static Upnp instance;
    private List<Mapping> createdMappings;
    private object Sync;
}
