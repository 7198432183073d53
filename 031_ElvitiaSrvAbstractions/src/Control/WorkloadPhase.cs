namespace Elvitia.Srv.Abstractions.Control;

/// <summary>The observed phase of a workload.</summary>
public enum WorkloadPhase
{
    /// <summary>Not running.</summary>
    Stopped,
    /// <summary>Being prepared.</summary>
    Provisioning,
    /// <summary>Starting up.</summary>
    Starting,
    /// <summary>Serving.</summary>
    Ready,
    /// <summary>Serving with problems.</summary>
    Degraded,
    /// <summary>Failed.</summary>
    Failed,
    /// <summary>Serving as the canary of a new release.</summary>
    Canarying,
}
