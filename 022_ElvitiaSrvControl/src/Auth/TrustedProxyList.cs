using System.Collections.Concurrent;
using System.Net;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// The set of peers whose <c>X-Forwarded-Proto</c> header control believes. Four sources, one
/// trust test: loopback (the local TLS proxy), addresses configured in <c>Control:TrustedProxies</c>
/// (single IPs or CIDR ranges), entries an operator stored in the <c>Cluster</c> store (the stored
/// snapshot), and registered node endpoints whose host is an IP literal.
/// </summary>
public sealed class TrustedProxyList
{
    /// <summary>How long the node address set is reused before the registered nodes are read again.</summary>
    private static readonly TimeSpan NodeRefresh = TimeSpan.FromSeconds(60);

    /// <summary>How long a stored-trust snapshot is reused before the next request re-reads Cluster.
    /// A value saved through <see cref="ApplyStoredAsync"/> is swapped in immediately; a value written
    /// elsewhere becomes trusted within this many seconds.</summary>
    public static readonly TimeSpan StoredRefresh = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Parsed once in the constructor and never changed afterwards, so requests read it without
    /// taking a lock.
    /// </summary>
    private readonly IReadOnlyList<IPNetwork> _configured;
    private readonly Func<CancellationToken, Task<IReadOnlyList<Uri>>> _nodeEndpoints;
    private readonly TimeProvider _clock;
    private readonly ILogger<TrustedProxyList> _logger;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    /// <summary>
    /// Replaced as a whole and never changed after it is published, so a lock-free reader sees
    /// either the old set or the new one.
    /// </summary>
    private volatile HashSet<IPAddress> _nodes = new();
    /// <summary>
    /// MinValue makes the first trust check that reaches the node sources always fetch.
    /// </summary>
    private DateTimeOffset _nodesFetched = DateTimeOffset.MinValue;

    // Snapshot as one immutable object: the answer at each instant is one complete set of what an
    // operator entered, never a mix of the old entries with the new networks.
    private volatile StoredSet _stored = new(Array.Empty<string>(), Array.Empty<IPNetwork>());
    /// <summary>
    /// MinValue makes the first read re-fetch when a loader is wired.
    /// </summary>
    private DateTimeOffset _storedFetched = DateTimeOffset.MinValue;
    /// <summary>
    /// Set only when ApplyStoredAsync is cancelled while waiting; makes the next read fetch however
    /// young the snapshot is.
    /// </summary>
    private volatile bool _storedForceRefresh;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? _storedEntries;
    private readonly SemaphoreSlim _storedRefresh = new(1, 1);

    public TrustedProxyList(ControlOptions options, ISrvStore store, ILogger<TrustedProxyList> logger)
        : this(options.TrustedProxies,
            async ct => (IReadOnlyList<Uri>)[.. (await store.Nodes.ListAsync(ct).ConfigureAwait(false)).Select(n => n.Endpoint)],
            TimeProvider.System, logger,
            ct => TrustedProxySetting.LoadAsync(store.Cluster, ct))
    { }

    public TrustedProxyList(IEnumerable<string> configured,
        Func<CancellationToken, Task<IReadOnlyList<Uri>>> nodeEndpoints,
        TimeProvider clock, ILogger<TrustedProxyList> logger,
        Func<CancellationToken, Task<IReadOnlyList<string>>>? storedEntries = null)
    {
        _storedEntries = storedEntries;
        // Keeps each entry as written, including ones the loop below ignores, so the reported
        // startup value can list entries that trust nobody.
        Startup = (configured ?? Array.Empty<string>()).Select(c => c?.Trim() ?? "").Where(c => c.Length > 0).ToArray();
        _nodeEndpoints = nodeEndpoints;
        // Parsed once: each entry is either a CIDR network or a bare address.
        var list = new List<IPNetwork>();
        foreach (var entry in configured ?? Array.Empty<string>())
        {
            var trimmed = entry?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;
            if (IPNetwork.TryParse(trimmed, out var network))
            {
                WarnIfBroad(trimmed, network, logger);
                list.Add(network);
                continue;
            }
            if (IPAddress.TryParse(trimmed, out var address))
            {
                // A bare address is accepted for convenience: a /32 or /128 is just that peer.
                address = Normalize(address);
                // Normalize has already turned a mapped ::ffff: address into IPv4, so it gets /32
                // and matches the normalised peer in IsTrustedAsync.
                list.Add(new IPNetwork(address, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128));
                continue;
            }
            logger.LogWarning("Ignoring Control:TrustedProxies entry {Entry}: not an IP address or CIDR network.", trimmed);
        }
        _configured = list;
        (_clock, _logger) = (clock, logger);
    }

    /// <summary>The <c>Control:TrustedProxies</c> value from configuration, trimmed once at startup, with
    /// empty entries dropped.</summary>
    public IReadOnlyList<string> Startup { get; }

    /// <summary>
    /// Replaces the stored-trust snapshot from an already-normalised value, as is done after a write
    /// lands in Cluster. Waits out any refresh already in flight, so a fetch that read Cluster just
    /// before the write cannot overwrite this: afterwards the list says what was just saved, immediately,
    /// in this process.
    /// </summary>
    /// <remarks>If the wait is cancelled the write has already landed in Cluster, so the snapshot is
    /// marked stale rather than left as it was: the next request re-reads from scratch.</remarks>
    public async Task ApplyStoredAsync(IReadOnlyList<string> entries, CancellationToken cancellationToken)
    {
        // Parsed before the lock is taken, so the critical section holds only the two assignments.
        var next = Build(entries);
        try
        {
            await _storedRefresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Returns normally, so the caller does not report the save as failed; the flag makes
            // the next request fetch it from Cluster.
            _storedForceRefresh = true;
            return;
        }
        try
        {
            _stored = next;
            // Stamped so the applied value is not re-read for StoredRefresh: a save at t=0 is
            // served as-is until t=30 s.
            _storedFetched = _clock.GetUtcNow();
        }
        finally
        {
            _storedRefresh.Release();
        }
    }

    /// <summary>The snapshot's normalised entries, the values a host is actually trusted under. An entry
    /// that did not normalise to a network trusted nobody and is not listed.</summary>
    public async Task<IReadOnlyList<string>> StoredAsync(CancellationToken cancellationToken)
    {
        var set = await StoredSetAsync(cancellationToken).ConfigureAwait(false);
        return set.Entries;
    }

    /// <summary>Normalises an operator's stored entries into the snapshot: invalid entries are skipped and
    /// duplicates (after normalisation) dropped, keeping the first.</summary>
    private static StoredSet Build(IReadOnlyList<string> entries)
    {
        var scheme = new List<string>();
        var networks = new List<IPNetwork>();
        foreach (var entry in entries ?? Array.Empty<string>())
        {
            // Duplicates are judged on the normalised text, compared ordinally, so two spellings
            // that normalise alike count once.
            if (!TrustedProxySetting.TryNormalizeOne(entry, out var normalized, out _))
                continue;
            if (scheme.Contains(normalized, StringComparer.Ordinal))
                continue;
            // An entry is added to both lists or to neither, which keeps Entries and Networks in
            // step.
            if (!IPNetwork.TryParse(normalized, out var network))
                continue;

            scheme.Add(normalized);
            networks.Add(network);
        }
        return new StoredSet(scheme, networks);
    }

    /// <summary>
    /// Double-checked refresh: a fresh snapshot is read without the lock, and only a stale or
    /// forced one queues on the semaphore.
    /// </summary>
    private async Task<StoredSet> StoredSetAsync(CancellationToken cancellationToken)
    {
        // An unwired list never re-reads: only values applied in this process are seen.
        if (_storedEntries is null || (!_storedForceRefresh && _clock.GetUtcNow() - _storedFetched < StoredRefresh))
            return _stored;

        // Cancellation here throws to the caller, and the snapshot and its timestamp stay as they
        // were.
        await _storedRefresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_storedForceRefresh || _clock.GetUtcNow() - _storedFetched >= StoredRefresh)
            {
                // Cleared before the fetch, so a forced re-read runs once even if the fetch fails.
                _storedForceRefresh = false;
                try
                {
                    // If the fetch throws, the previous snapshot stays in place.
                    _stored = Build(await _storedEntries(cancellationToken).ConfigureAwait(false));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning("Could not refresh the stored trusted proxies: {Error}.", ex.GetType().Name);
                }
                // Stamped even after a failure, so a failing store is tried at most once per 30 s
                // rather than on every request.
                _storedFetched = _clock.GetUtcNow();
            }
        }
        finally
        {
            _storedRefresh.Release();
        }

        return _stored;
    }

    /// <summary>A range that admits nearly everything voids the trust test: a /0 admits every address, a /8
    /// is two hundred and fifty-six /16 networks. Logged, because the mistake is silent.</summary>
    internal static void WarnIfBroad(string entry, IPNetwork network, ILogger logger)
    {
        var ipv4 = network.BaseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        // A /0 logs only this stronger warning and skips the checks below.
        if (network.PrefixLength == 0)
        {
            logger.LogWarning(
                "Control:TrustedProxies entry {Entry} trusts every address: any client can set the request scheme. "
              + "Use the proxy node's exact IP as a /32.", entry);
            return;
        }

        if (network.PrefixLength < (ipv4 ? 24 : 64))
            logger.LogWarning(
                "Control:TrustedProxies entry {Entry} is a broad range (/{Prefix}). Prefer the proxy node's exact IP as a /32.",
                entry, network.PrefixLength);

        // Host bits are not an error - the base is masked - but `172.16.0.1/12` reads as one host
        // while trusting all of 172.16.0.0/12.
        var slash = entry.IndexOf('/');
        // Runs after the breadth check, so one entry can log both warnings.
        if (slash > 0 && IPAddress.TryParse(entry[..slash], out var written) && !written.Equals(network.BaseAddress))
            logger.LogWarning(
                "Control:TrustedProxies entry {Entry} has host bits set; it trusts all of {Network}. "
              + "For one host write {Host}/{Bits}.",
                entry, network.ToString(), written.ToString(), ipv4 ? 32 : 128);
    }

    /// <summary>
    /// Sources are checked cheapest first. Loopback and configured networks need no I/O; the stored
    /// and node sources may wait for a refresh and throw on cancellation. A null peer is never
    /// trusted.
    /// </summary>
    public async Task<bool> IsTrustedAsync(IPAddress? remote, CancellationToken cancellationToken)
    {
        if (remote is null)
            return false;
        // Dual-stack listeners surface IPv4 clients as ::ffff:a.b.c.d; the other sources key on IPv4.
        remote = Normalize(remote);
        if (IPAddress.IsLoopback(remote))
            return true;
        foreach (var network in _configured)
        {
            if (network.Contains(remote))
                return true;
        }

        var stored = await StoredSetAsync(cancellationToken).ConfigureAwait(false);
        foreach (var network in stored.Networks)
        {
            if (network.Contains(remote))
                return true;
        }

        var nodes = await NodesAsync(cancellationToken).ConfigureAwait(false);
        // Node addresses match exactly, never as ranges.
        return nodes.Contains(remote);
    }

    private async Task<HashSet<IPAddress>> NodesAsync(CancellationToken cancellationToken)
    {
        // Same double-checked pattern as the stored snapshot, with a 60 s window.
        if (_clock.GetUtcNow() - _nodesFetched < NodeRefresh)
            return _nodes;

        await _refresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check inside the lock: the waiters behind one refresh reuse its result.
            if (_clock.GetUtcNow() - _nodesFetched >= NodeRefresh)
            {
                try
                {
                    var endpoints = await _nodeEndpoints(cancellationToken).ConfigureAwait(false);
                    // Built in a local set and published in one assignment, so readers never see a
                    // partly filled set.
                    var set = new HashSet<IPAddress>();
                    foreach (var endpoint in endpoints)
                    {
                        if (endpoint is null)
                            continue;
                        // Only IP-literal hosts count; a hostname endpoint is not resolved.
                        if (IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out var literal))
                            set.Add(Normalize(literal));
                    }
                    _nodes = set;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed refresh keeps the previous set.
                    _logger.LogWarning("Could not refresh trusted node addresses: {Error}.", ex.GetType().Name);
                }
                // Stamped after a failure too, so a failing listing is retried at most once a
                // minute.
                _nodesFetched = _clock.GetUtcNow();
            }
        }
        finally
        {
            _refresh.Release();
        }

        return _nodes;
    }

    private static IPAddress Normalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>The settled trust set: entries as normalised strings (what is reported) and the
    /// parsed networks (what <see cref="IsTrustedAsync"/> tests), built together so they cannot disagree.</summary>
    private sealed record StoredSet(IReadOnlyList<string> Entries, IReadOnlyList<IPNetwork> Networks);
}
