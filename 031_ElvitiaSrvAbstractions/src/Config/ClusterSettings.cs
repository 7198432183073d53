namespace Elvitia.Srv.Abstractions.Config;

/// <summary>
/// Lead-cluster configuration shared across the cluster.
/// Mostly read by the cluster service (heartbeat / health /
/// config-sync); failover + idempotency-retry policy properties are
/// declared here so a later document migration can wire them
/// without a settings reshape. Persisted inside <see cref="ElvitiaConfig"/>.
/// </summary>
public sealed record ClusterSettings
{
    /// <summary>Ships with sensible single-host defaults.</summary>
    public static ClusterSettings Default { get; } = new();

    /// <summary>How often each node posts its heartbeat. Spec calls out 2 s.</summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Consecutive misses before the lead marks a node unhealthy. Spec calls out 3.</summary>
    public int HeartbeatMissesBeforeUnhealthy { get; init; } = 3;

    /// <summary>EWMA smoothing factor for load. 0.1 = slow, 0.5 = snappy. Default 0.2.</summary>
    public double LoadEwmaAlpha { get; init; } = 0.2;

    /// <summary>
    /// When true, idempotent (GET / HEAD) public requests that fail at
    /// the chosen node may be retried against another candidate node.
    /// </summary>
    public bool RetryIdempotentOnNodeFailure { get; init; } = true;

    /// <summary>How often each node pulls the desired document set + cluster settings from the lead.</summary>
    public TimeSpan ConfigPollInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Node ids the lead has explicitly approved. Empty in dev / single-host
    /// mode (open). When non-empty, a node registering with a non-Lead role
    /// is rejected unless its node id appears here. The lead always registers
    /// itself directly, so it doesn't need to be on this list.
    /// </summary>
    public IReadOnlyList<string> ApprovedEnrollmentIds { get; init; } = [];

    /// <summary>
    /// When non-blank, this node operates as a pure downstream node:
    /// does NOT act as a lead, and polls the upstream control URL for
    /// its desired document set + rollout snapshot instead of reading
    /// the local repository directly. Used by a site server when
    /// feeding its sites into the mesh cluster.
    /// </summary>
    public string ControlPlaneUrl { get; init; } = "";

    /// <summary>
    /// Per-node retry generation counter. The operator bumps this
    /// (via <c>PATCH /api/cluster/rollouts/{id}/retry?node=&lt;nodeId&gt;</c>) to
    /// ask a specific node to re-run a rollout. The node's ControlPlanePullTask
    /// compares it to its locally-persisted value and executes again on change.
    /// Holding it in ClusterSettings (which the lead applies locally first)
    /// reuses the existing heartbeat + config-pull propagation: the bump
    /// arrives at the target node the same way any other cluster setting does.
    /// </summary>
    public long RolloutRetryGeneration { get; init; }
}
