namespace Elvitia.Srv.Abstractions.Nodes;

/// <summary>Signals that a site's serving bundle is no longer its active bundle, so the node should switch the site over to the active one.</summary>
public sealed record StaleSiteRelease
{
    public required string SiteId { get; init; }

    /// <summary>
    /// The bundle the site serves now; the node should move it to ActiveBundleId.
    /// </summary>
    public required string ServingBundleId { get; init; }

    public required string ActiveBundleId { get; init; }
}
