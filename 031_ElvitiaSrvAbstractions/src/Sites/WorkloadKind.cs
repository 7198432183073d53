namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Which kind of workload a site runs.
/// </summary>
public enum WorkloadKind
{
    /// <summary>The bundle is files; the plane serves them.</summary>
    Static,
    /// <summary>The site forwards to an address the account supplies.</summary>
    Proxy,
    /// <summary>The bundle is the app, started with a declared start command.</summary>
    ManagedApp,
    /// <summary>Hosted data behind the router.</summary>
    AlnoVio,
    /// <summary>A mail host.</summary>
    ElvitiaMail,
}
