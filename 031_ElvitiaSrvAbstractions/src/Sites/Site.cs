using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// A site: a hostname with a workload behind it (see README §Elvitia.Srv). The first
/// product visible in an account. Carries the desired state; the observed state is
/// the set of <c>SiteObservation</c>s the reconcilers report for it.
/// </summary>
public sealed record Site
{
    /// <summary>
    /// String identity of the record, separate from the integer RuntimeId that is minted later and
    /// used on the wire.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// The small integer the site is known by on the wire — the route's <c>siteRuntimeId</c>
    /// exchange value, minted by the controller at site creation and never changed (README
    /// §Runtime Identity). Also the site's stable number on every node. 0 until the controller
    /// mints one.
    /// </summary>
    public int RuntimeId { get; init; }
    public required string Name { get; init; }
    public required string Slug { get; init; }
    /// <summary>
    /// New sites start in Provisioning; the start, stop and maintenance verbs in
    /// SiteLifecycle.Apply are what move DesiredState afterwards.
    /// </summary>
    public SiteState DesiredState { get; init; } = SiteState.Provisioning;

    /// <summary>Host + path bindings; a site can own several of each.</summary>
    public IReadOnlyList<SiteBinding> Bindings { get; init; } = Array.Empty<SiteBinding>();

    /// <summary>
    /// The concrete workload variant decides Kind, which SitePin.RefuseUnpin and
    /// SiteRelease.ActiveBundleId branch on, so swapping the variant changes pinning and release
    /// behaviour.
    /// </summary>
    public required SiteWorkload Workload { get; init; }

    /// <summary>Bumped by a restart lifecycle verb; the node agent acts on the change.</summary>
    public int RestartGeneration { get; init; }

    /// <summary>Request policy: timeouts, body size, session affinity.</summary>
    public SitePolicy Policy { get; init; } = SitePolicy.Default;

    /// <summary>The account the site belongs to (display/metering only — tunnels
    /// and certificates are scoped by site identity, not by account).</summary>
    public string? AccountId { get; init; }

    /// <summary>The signed-in account's display name, recorded at creation — enough to show
    /// who a claimed site belongs to without a lookup against the account service.</summary>
    public string? AccountName { get; init; }

    /// <summary>Operator-visible grouping; not interpreted by the control plane.</summary>
    public IReadOnlyDictionary<string, string> Labels { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Set true once PTR reverse DNS for the mail binding is confirmed at the managed
    /// ISP's upstream (operator-confirmed; outbound only admits a node with this set). Mail only.</summary>
    public bool PtrVerified { get; init; }

    /// <summary>
    /// The elvitia.db deploy's one-time bootstrap token — minted by the factory at stage 7 and
    /// set here when assigned; the node agent writes it into the remote nodes' configuration
    /// (ALNOVIO_BOOTSTRAP_TOKEN) on its next route exchange, and the elvitia.db instance consumes
    /// it to bootstrap the memory root (README §The .NET Factory, step 7). The site snapshot
    /// carries credential material, so it is only surfaced to callers authorized for the site
    /// (the owner account and operator accounts) — and elvitia.db redacts seeded values from
    /// its own output. Cleared (empty) once the elvitia.db deploy is destroyed.
    /// </summary>
    public string? AlnoVioBootstrapToken { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
}

/// <summary>Polymorphic workload configuration, one variant per routed workload kind.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(StaticWorkload), "static")]
[JsonDerivedType(typeof(ProxyWorkload), "proxy")]
[JsonDerivedType(typeof(ManagedAppWorkload), "managedApp")]
[JsonDerivedType(typeof(AlnoVioWorkload), "alnoVio")]
[JsonDerivedType(typeof(ElvitiaMailWorkload), "elvitiaMail")]
public abstract record SiteWorkload
{
    /// <summary>
    /// On the wire the variant travels as the "kind" discriminator declared above. This derived
    /// property stays out of serialization, so the JSON has one source for the kind and the two
    /// cannot disagree.
    /// </summary>
    [JsonIgnore]
    public abstract WorkloadKind Kind { get; }
}
