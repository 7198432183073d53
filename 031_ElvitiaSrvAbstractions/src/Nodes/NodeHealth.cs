namespace Elvitia.Srv.Abstractions.Nodes;

/// <summary>The health of a node as the cluster sees it.</summary>
public enum NodeHealth
{
    /// <summary>Joining the cluster.</summary>
    Joining,
    /// <summary>Healthy and taking work.</summary>
    Ready,
    /// <summary>Failing health checks.</summary>
    Unhealthy,
    /// <summary>Taking no new work.</summary>
    Draining,
    /// <summary>Gone from the cluster.</summary>
    Departed,
    /// <summary>Missed heartbeats; kept out of new work until it reports again.</summary>
    Degraded,
    /// <summary>At its concurrency limit; a pinned request may still reach it below the limit.</summary>
    Busy,
}
