using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Control.Certificates;
using Elvitia.Srv.Control.Services;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Snapshot;

/// <summary>
/// Builds the control plane's side of the configuration contract.
///
/// The version number makes the common case — nothing changed — a single
/// counter read.
/// </summary>
public sealed class SnapshotBuilder
{
    private readonly ISrvStore _store;
    private readonly PendingChallengeStore _challenges;
    private readonly CertificateReconcileSignal _certificateSignal;
    private readonly ILogger<SnapshotBuilder> _logger;
    /// <summary>
    /// Serialises snapshot builds so concurrent cache misses for the same version build once; the
    /// re-check inside the gate lets waiters reuse the result.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ConfigSnapshot? _cached;
    /// <summary>
    /// -1 goes with a null _cached to mean nothing is cached yet.
    /// </summary>
    private long _cachedVersion = -1;

    public SnapshotBuilder(
        ISrvStore store,
        PendingChallengeStore challenges,
        CertificateReconcileSignal certificateSignal,
        ILogger<SnapshotBuilder> logger)
    {
        _store = store;
        _challenges = challenges;
        _certificateSignal = certificateSignal;
        _logger = logger;
    }

    /// <summary>
    /// The current desired state. Cached until the store's version changes;
    /// the challenge list is included fresh because it is small and changes
    /// faster than anything else.
    /// </summary>
    public async Task<ConfigSnapshot> GetAsync(bool includeSecrets, CancellationToken cancellationToken)
    {
        var version = await _store.Cluster.GetConfigVersionAsync(cancellationToken).ConfigureAwait(false);
        var pending = _challenges.Current;

        // Lock-free fast path. Requests with secrets, or made while challenges are pending, never
        // use the cache.
        if (!includeSecrets && pending.Count == 0 && _cached is not null && _cachedVersion == version)
        {
            return _cached;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-checked after waiting, because another caller may have filled the cache for this
            // version meanwhile.
            if (!includeSecrets && pending.Count == 0 && _cached is not null && _cachedVersion == version)
            {
                return _cached;
            }

            var snapshot = await BuildAsync(version, includeSecrets, cancellationToken).ConfigureAwait(false);
            // Only secret-free, challenge-free snapshots are stored, so a cached snapshot never
            // carries private keys or a stale challenge list.
            if (!includeSecrets && pending.Count == 0)
            {
                _cached = snapshot;
                _cachedVersion = version;
            }
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records that something changed, drops the cached snapshot, asks for a
    /// certificate reconcile and hands back the new version number.
    /// </summary>
    public async Task<long> PublishAsync(CancellationToken cancellationToken)
    {
        var version = await _store.Cluster.BumpConfigVersionAsync(cancellationToken).ConfigureAwait(false);
        // The bump alone would already make the cached version mismatch; clearing also releases
        // the old snapshot at once.
        _cached = null;
        _cachedVersion = -1;
        // Every publish asks for a certificate reconcile, whatever changed.
        _certificateSignal.Request();
        _logger.LogInformation("Published configuration v{Version}.", version);
        return version;
    }

    private async Task<ConfigSnapshot> BuildAsync(long version, bool includeSecrets, CancellationToken cancellationToken)
    {
        var sites = await _store.Sites.ListAsync(cancellationToken).ConfigureAwait(false);
        var settings = await _store.Cluster.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        var certificates = await _store.Certificates.ListAsync(cancellationToken).ConfigureAwait(false);

        // OS-level setup of the managed hosts.
        var hosts = await HostSetupStore.ListAsync(_store, cancellationToken).ConfigureAwait(false);

        // Each node's address, published so nodes can tell their peers apart.
        // Retired nodes are left out.
        var nodes = new List<NodeLan>();
        foreach (var node in await _store.Nodes.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            if (node.Health == NodeHealth.Departed) continue;
            nodes.Add(new NodeLan
            {
                Id = node.Id,
                Endpoint = node.Endpoint.ToString(),
            });
        }

        // Certificate private keys travel only when the request asked for them.
        IReadOnlyList<CertificateDescriptor> outboundCertificates;
        if (includeSecrets)
        {
            var materialised = new List<CertificateDescriptor>(certificates.Count);
            foreach (var certificate in certificates)
            {
                var material = await _store.Certificates.GetMaterialAsync(certificate.Id, cancellationToken)
                    .ConfigureAwait(false);
                // A certificate with no stored material goes out as its plain descriptor, without
                // a key.
                materialised.Add(material is null
                    ? certificate
                    : certificate with { Pkcs12Base64 = Convert.ToBase64String(material.Value.Item1) });
            }
            outboundCertificates = materialised;
        }
        else
        {
            outboundCertificates = certificates;
        }

        return new ConfigSnapshot
        {
            Version = version,
            IssuedUtc = DateTimeOffset.UtcNow,
            Sites = sites,
            Certificates = outboundCertificates,
            Cluster = settings,
            Hosts = hosts,
            Nodes = nodes,
            PendingHttpChallenges = _challenges.Current,
        };
    }
}
