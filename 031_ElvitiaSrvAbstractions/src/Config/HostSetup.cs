namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// First-run setup wizard input. Captures the local host's role within
/// the cluster and which bindings to apply to the per-host appsettings
/// override. Once committed, the override is written under
/// <c>{DataFolder}/setup/appsettings.Local.json</c> and applied at
/// next restart.
/// </summary>
public sealed record HostSetup
{
    /// <summary>Well-known lead node id. Stable across restarts so worker engine ids can be derived deterministically.</summary>
    public const string LeadId = "lead";

    /// <summary>
    /// Node identifier this host registers under. Lead clusters must use
    /// <see cref="LeadId"/>; worker nodes may pick any unique id they want.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Role string. Valid values:
    /// <c>"Lead"</c> — single-node setup, or the lead of a future cluster.
    /// <c>"Node"</c> — joins an existing lead to handle public web load.
    /// <c>"ControlPlane"</c> — optional dedicated control-plane node.
    /// </summary>
    public string Role { get; init; } = "Node";

    /// <summary>Display label for the operator (e.g. "Office NAS 1"). Empty → Id.</summary>
    public string Name { get; init; } = "";

    /// <summary>This host's own dashboard URL (used by others to reach it). Empty when only running inside a single process.</summary>
    public string AdvertiseUrl { get; init; } = "";

    /// <summary>
    /// Upstream lead-cluster URL. Empty string means "no upstream" —
    /// the host runs as a standalone or cluster lead, not joining anyone.
    /// </summary>
    public string LeadUrl { get; init; } = "";

    /// <summary>
    /// Upstream downstream-cluster control-plane URL. Empty string means
    /// this host is not joining an external control plane.
    /// </summary>
    public string ControlPlaneUrl { get; init; } = "";

    /// <summary>HTTP public listener port. Default 80.</summary>
    public int HttpPort { get; init; } = 80;

    /// <summary>HTTPS public listener port. Default 443.</summary>
    public int HttpsPort { get; init; } = 443;

    /// <summary>Control plane binding port. Default 7443.</summary>
    public int ControlPort { get; init; } = 7443;

    /// <summary>Node-internal / browser-to-node gateway port. Default 7480.</summary>
    public int NodePort { get; init; } = 7480;
}
