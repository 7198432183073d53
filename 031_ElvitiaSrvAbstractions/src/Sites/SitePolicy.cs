namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Per-site request policy (Elvitia.Target.Abstractions' <c>SitePolicy</c> parity): timeouts,
/// body cap, session affinity (host-assigned, cookie-based — never inspects application auth)
/// and the management probe path.
/// </summary>
public sealed record SitePolicy
{
    /// <summary>Per-request timeout at the node. Long to accommodate streams/sessions.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(100);

    /// <summary>Body cap; enforced at MaxRequestBodyBytes + 4 KiB chunk margin (README §Memory Budget).</summary>
    public long? MaxRequestBodyBytes { get; init; } = 30L * 1024 * 1024;

    /// <summary>
    /// None is the default. Cookie reads AffinityCookieName, and a null name falls back to the
    /// derived per-site cookie name.
    /// </summary>
    public SessionAffinity Affinity { get; init; } = SessionAffinity.None;

    /// <summary>Cookie name for cookie affinity; null derives <c>elvitia_sticky_{runtimeId}</c>
    /// from the host site id (keeps several sites on one hostname from colliding).</summary>
    public string? AffinityCookieName { get; init; }

    /// <summary>Management probe path for readiness.</summary>
    public string HealthPath { get; init; } = "/";

    /// <summary>Per-node in-flight request cap before the router returns 503 — not a queue,
    /// not a scheduler (proxy-architecture §Isolation): an honest fast 503 while another
    /// replica is ready, else the normal busy/unavailable response. Null means unlimited,
    /// the default: cap an individual site when it needs protecting from its own traffic
    /// spikes. Explicit numbers are the operator's judgement call to act on.</summary>
    public int? MaxConcurrencyPerNode { get; init; }

    /// <summary>The node the site is pinned to; null means unpinned (see <see cref="SitePin"/>).</summary>
    public string? PinnedNodeId { get; init; }

    /// <summary>
    /// One shared instance serves every site. That works because the record has only init setters;
    /// any change produces a copy through `with`, as SitePin.With does.
    /// </summary>
    public static SitePolicy Default { get; } = new();
}
