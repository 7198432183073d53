namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Site lifecycle phase, per-site only (no account grade — README §Elvitia.Srv):
/// Provisioning → Running → Degraded; Error when nothing is serving. Maintenance disables
/// traffic intentionally; Stopped disables traffic and work. PendingDeployment and TlsFailed are warning/transient states.
/// </summary>
public enum SiteState
{
    /// <summary>
    /// Members take their numeric values from position, and Provisioning is 0, the enum's default.
    /// Appending keeps existing numbers; inserting shifts them.
    /// </summary>
    Provisioning,
    Running,
    Degraded,
    Error,
    Maintenance,
    Stopped,
    PendingDeployment,
    TlsFailed,
}

/// <summary>Session affinity mode of a site's request policy.</summary>
public enum SessionAffinity
{
    /// <summary>
    /// None is 0, the default both for this enum and for SitePolicy.Affinity.
    /// </summary>
    None,
    Cookie,
    /// <summary>
    /// The replica that served the client's most recent request for this site — learned
    /// from the request stream, not assigned (proxy-architecture §Session Affinity,
    /// recency pinning). Every site speaks HTTP/1.1 and HTTP/2 through h2 ALPN, so any
    /// site with a first request has a learnable connection.
    /// </summary>
    LatestUsed,
    /// <summary>Bind a session by the client's IP.</summary>
    ClientIp,
}

/// <summary>
/// Workload kinds routed through the site layer. Every kind has a <see cref="SiteWorkload"/>
/// polymorphic derived type whose string discriminator is declared on
/// <see cref="SiteWorkload"/>; strings stay only at the serialization boundary.
/// </summary>
public enum WorkloadKind
{
    /// <summary>
    /// Each member needs a derived type registered with a discriminator on SiteWorkload; adding a
    /// kind means adding both.
    /// </summary>
    Static,
    Proxy,
    ManagedApp,
    AlnoVio,
    ElvitiaMail,
}
