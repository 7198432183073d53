using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Api;

/// <summary>
/// A control-plane request to create or change a site. The server assigns the identifier (on
/// create) and the account, and owns the timestamps, so none of those travel in the request.
/// </summary>
public sealed record SiteWriteRequest
{
    /// <summary>Gets the display name. Required.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the slug, unique within the owning account. Required.</summary>
    public required string Slug { get; init; }

    /// <summary>Gets the desired state.</summary>
    public SiteState DesiredState { get; init; } = SiteState.Running;

    /// <summary>Gets the hostnames and paths the site answers on.</summary>
    public System.Collections.Generic.IReadOnlyList<SiteBinding> Bindings { get; init; } = System.Array.Empty<SiteBinding>();

    /// <summary>Gets the workload type and its settings. Required.</summary>
    public required SiteWorkload Workload { get; init; }

    /// <summary>Gets the site's request policy, or <c>null</c> for the defaults.</summary>
    public SitePolicy Policy { get; init; }

    /// <summary>Gets the free-form metadata, or <c>null</c> for none.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> Labels { get; init; }

    /// <summary>Gets the bootstrap token for a database site, or <c>null</c> for none.</summary>
    public string AlnoVioBootstrapToken { get; init; }

    /// <summary>Gets the environment keys to clear, or <c>null</c> for none.</summary>
    public System.Collections.Generic.IReadOnlyList<string> ClearEnvironmentKeys { get; init; }

    /// <summary>
    /// Creates the site entity this request describes, for a given identifier and ownership.
    /// </summary>
    /// <param name="id">The identifier assigned by the server.</param>
    /// <param name="createdUtc">When the site was created, or <c>null</c> to leave it at the default.</param>
    /// <param name="accountId">The owning account's identifier.</param>
    /// <param name="accountName">The owning account's name.</param>
    /// <returns>The site.</returns>
    public Site ToSite(string id, System.DateTimeOffset? createdUtc = null, string accountId = null, string accountName = null)
    {
        // System.Text.Json can set Bindings to null despite its initializer, so null bindings and
        // labels are replaced here, and a null policy becomes SitePolicy.Default. The workload is
        // copied as given, without defaults. Without createdUtc the timestamp stays at
        // default(DateTimeOffset).
        return new Site
        {
            Id = id,
            Name = Name,
            Slug = Slug,
            DesiredState = DesiredState,
            Bindings = Bindings ?? System.Array.Empty<SiteBinding>(),
            Workload = Workload,
            Policy = Policy ?? SitePolicy.Default,
            Labels = Labels ?? new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal),
            AccountId = accountId,
            AccountName = accountName,
            CreatedUtc = createdUtc ?? default,
        };
    }

    /// <summary>Returns the editable portion of an existing site.</summary>
    /// <param name="site">The site.</param>
    /// <returns>The write request.</returns>
    public static SiteWriteRequest From(Site site)
    {
        System.ArgumentNullException.ThrowIfNull(site);
        // Only the editable fields are copied, so Id, the account and CreatedUtc must be passed to
        // ToSite again. The bootstrap token and ClearEnvironmentKeys stay null. Policy and Labels
        // may still be null here, and ToSite fills them.
        return new SiteWriteRequest
        {
            Name = site.Name,
            Slug = site.Slug,
            DesiredState = site.DesiredState,
            Bindings = site.Bindings,
            Workload = site.Workload,
            Policy = site.Policy,
            Labels = site.Labels,
        };
    }
}
