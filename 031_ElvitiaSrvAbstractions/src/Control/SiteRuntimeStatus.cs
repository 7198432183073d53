namespace Elvitia.Srv.Abstractions.Control;

/// <summary>
/// A node's live runtime status for one site — self-reported over the node↔store
/// control channel. The store's <c>NodeStationControlHub</c> records these
/// in-memory and surfaces them on the node and site consoles, so a human (and soon
/// the AI steward) can see which sites are carrying traffic vs broken. Irrecoverable
/// sites are reported as a fact and recovered by the store-side engine. Not stored
/// on the record; live only while the subscription is up.
/// </summary>
public sealed record SiteRuntimeStatus
{
    /// <summary>The site these figures describe.</summary>
    public required string SiteId { get; init; }

    /// <summary>The live workload's current lifecycle phase.</summary>
    public required WorkloadPhase Phase { get; init; }

    /// <summary>Live instances past lifecycle: <c>Handshook</c> plus <c>Serving</c>.</summary>
    public int ReadyInstances { get; init; }

    /// <summary>Instances the manager is maintaining. The two are equal once online.</summary>
    public int DesiredInstances { get; init; }

    /// <summary>
    /// Last launch failure / crash reason — tailed from a crashed worker's stderr —
    /// or null while healthy (or when never launched). Cleared once the workload is
    /// serving again.
    /// </summary>
    public string? LastError { get; init; }

    /// <summary>Crash-restarts accumulated while keeping the site serving.</summary>
    public int RestartCount { get; init; }

    /// <summary>
    /// Wins-the-race — the SMTP-inbound port the live worker actually bound for this
    /// site, or null for a non-SMTP site or one that hasn't handshook yet. Relayed
    /// on this channel so the store's port-collision check sees the truth without an
    /// outbound control call to the node (the node dials out only, for health). The
    /// worker binds an OS-assigned port (<c>127.0.0.1:0</c>) — never the record's
    /// advertised <c>SmtpPort</c> — so the bind is reported here and nowhere else.
    /// </summary>
    public int? AdvertisedSmtpPort { get; init; }

    /// <summary>
    /// Wins-the-race — the loopback address the live SMTP-inbound worker bound,
    /// reported alongside <see cref="AdvertisedSmtpPort"/>. Null when
    /// <see cref="AdvertisedSmtpPort"/> is null.
    /// </summary>
    public string? AdvertisedSmtpBind { get; init; }

    /// <summary>
    /// Reproducibility — the <c>VersionId</c> (UUIDv7) of the bundle the live
    /// workload actually booted from ("what is this node running"). It's stamped
    /// onto the worker's process boot-spec at launch and echoed back here, so it
    /// stays truthful across the pending→serving swap and across restart (the boot
    /// spec is read from disk, not the mutable manager field). Null after teardown
    /// (nothing's serving) or for a site predating the field. The store's
    /// node-console sites view surfaces it (truncated) next to
    /// <c>AssignedInstances</c>.
    /// </summary>
    public string? ServingBundleId { get; init; }
}
