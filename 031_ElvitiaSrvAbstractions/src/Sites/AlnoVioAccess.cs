namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>Which sites may reach a AlnoVio database site.</summary>
public static class AlnoVioAccess
{
    /// <summary>True when <paramref name="app"/> is a managed app that links <paramref name="database"/> by id.</summary>
    public static bool HasGrant(Site app, Site database) =>
        app.Workload is ManagedAppWorkload managed
        && managed.LinkedAlnoVioSiteIds.Contains(database.Id, StringComparer.Ordinal);

    /// <summary>True when both sites belong to the same, non-empty account.</summary>
    public static bool SameAccount(Site site, Site other) =>
        !string.IsNullOrEmpty(site.AccountId)
        && string.Equals(site.AccountId, other.AccountId, StringComparison.Ordinal);
}

/// <summary>The LAN address at which a node serves a AlnoVio site to other nodes' apps.</summary>
public static class AlnoVioLanRoute
{
    /// <summary>The path prefix a node serves AlnoVio sites under, followed by the site's slug.</summary>
    public const string PathPrefix = "/_srv/alnovio/";

    /// <summary>The origin URL of <paramref name="slug"/> on the node at <paramref name="nodeEndpoint"/>.</summary>
    public static string Origin(Uri nodeEndpoint, string slug) =>
        new Uri(nodeEndpoint, PathPrefix + Uri.EscapeDataString(slug.ToLowerInvariant())).AbsoluteUri;
}
