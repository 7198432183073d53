using System.Text.Json.Serialization;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// A static-content website serving a content-addressed bundle (SITES.md §3).
/// </summary>
public sealed record StaticWorkload : SiteWorkload
{
    /// <summary>The bundle's content-addressed ID (<c>dt:content:blake3:…</c>).</summary>
    public required string BundleId { get; init; }

    /// <summary>The bundle manifest's own hash, used for cache keying.</summary>
    public required string BundleHash { get; init; }

    public string DefaultDocument { get; init; } = "index.html";

    public string? NotFoundDocument { get; init; }

    /// <summary>Serve <see cref="DefaultDocument"/> for extensionless or unknown paths, e.g. single-page apps.</summary>
    public bool SpaFallback { get; init; }

    /// <summary>
    /// 31536000 seconds is 365 days. Marking responses immutable fits here because each bundle is
    /// addressed by its content, so changed content gets a new ID.
    /// </summary>
    public string ImmutableCacheControl { get; init; } = "public, max-age=31536000, immutable";

    /// <summary>
    /// Documents are revalidated on every request, so they pick up a new bundle without waiting out
    /// a cache lifetime.
    /// </summary>
    public string DocumentCacheControl { get; init; } = "no-cache";

    /// <summary>
    /// Kind is fixed by the record type, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public override WorkloadKind Kind => WorkloadKind.Static;
}
