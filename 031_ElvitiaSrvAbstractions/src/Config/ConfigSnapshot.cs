using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// A versioned bundle of sites + routing + challenges + cluster settings
/// produced by the configurator (M3) and consumed by other nodes (M18).
/// The engine's SQLite store is the single source of truth on the
/// configurator side; every running engine snapshot is a downstream
/// consumer. Field set is open — later milestones add certificate
/// descriptors (M13), pending HTTP-01 challenges (M14), and crypto-backend
/// settings (M20) without breaking the snapshot envelope.
/// </summary>
public sealed record ConfigSnapshot
{
    /// <summary>Monotonically increases per ApplyConfigSnapshotAsync commit.</summary>
    public required long Version { get; init; }

    /// <summary>When this snapshot was emitted.</summary>
    public required DateTimeOffset IssuedUtc { get; init; }

    /// <summary>
    /// All known <see cref="Sites.Site"/> records. A tombstone — a
    /// <c>Site</c> with <c>DeletedAtUtc</c> set, SHIPPED, not omitted (Omission
    /// Test): because no node deletes a site locally, absence is treated as
    /// "unchanged," so omitting a deleted site would leave every replica
    /// still serving it. The store-side projector must NOT filter
    /// <c>DeletedAtUtc != null</c> out of this snapshot list.
    /// </summary>
    public required IReadOnlyList<Site> Sites { get; init; }

    /// <summary>Configured TLS certificates, including the cluster admin cert.</summary>
    public IReadOnlyList<CertificateDescriptor> Certificates { get; init; }
        = Array.Empty<CertificateDescriptor>();

    /// <summary>Pending ACME HTTP-01 challenge entries, if any.</summary>
    public IReadOnlyList<AcmeHttpChallenge> PendingHttpChallenges { get; init; }
        = Array.Empty<AcmeHttpChallenge>();

    /// <summary>Cluster tuning knobs.</summary>
    public ClusterSettings Cluster { get; init; } = ClusterSettings.Default;

    /// <summary>
    /// Every fleet <see cref="HostSetup"/> the store knows — the per-host tuning tier.
    /// A <c>Host</c> with <c>DeletedAtUtc</c> set is a tombstone, shipped (Omission
    /// Test); a host with no setup rows simply has no entry. Today the store only reads
    /// this; the node-side apply/emit is a later slice, so the envelope round-trips the
    /// rows without changing behavior.
    /// </summary>
    public IReadOnlyList<HostSetup> Hosts { get; init; } = Array.Empty<HostSetup>();

    /// <summary>
    /// The fleet's stable descriptors — one row per node that has ever registered its
    /// hardware report here (hostname, platform, <c>firstSeenUtc</c>), keyed by
    /// <c>NodeId</c>. Gossiped so EVERY node can show a full, EXACT roster in
    /// <c>elvitia nodes status</c> (your own row + the siblings), not just the store;
    /// <c>firstSeenUtc</c> makes the roster order deterministic so N1..N4 come out
    /// identical everywhere. Additive nullable-defaulted record: old peers ignore it.
    /// </summary>
    public IReadOnlyList<NodeLan> Nodes { get; init; } = Array.Empty<NodeLan>();

    /// <summary>
    /// Snapshot integrity signature. <c>null</c> when the store runs unsigned; otherwise an
    /// Ed25519 signature (base64) over the canonical head (<c>Version</c>), issued by the
    /// cluster's withheld signing anchor. Gossip peers verify it against the fleet-pinned
    /// <c>elvitia-config-verify</c> before applying — the narrow integrity path, MITM-safe
    /// because the genie lineage is only non-roll-down. Pre-rollout snapshots carry
    /// <c>null</c> and are allowed exactly once (the accept-once window).
    /// </summary>
    public string? Signature { get; init; }

    /// <summary>Synthetic empty snapshot — version 0; useful as a seed for downstream stores.</summary>
    public static ConfigSnapshot Empty { get; } = new()
    {
        Version = 0,
        IssuedUtc = DateTimeOffset.UnixEpoch,
        Sites = Array.Empty<Site>()
    };
}
