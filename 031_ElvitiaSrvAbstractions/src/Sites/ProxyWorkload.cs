using System.Text.Json.Serialization;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// A website whose handlers are backend endpoints configured on the edge
/// (SITES.md §4.2). Requests are forwarded to the configured upstreams.
/// </summary>
public sealed record ProxyWorkload : SiteWorkload
{
    public required IReadOnlyList<string> Upstreams { get; init; }

    /// <summary>Forward the client's Host header to the backend.</summary>
    public bool PreserveHostHeader { get; init; } = true;

    public string HealthPath { get; init; } = "/";

    /// <summary>
    /// Permit an insecure connection to a backend.
    /// </summary>
    public bool AllowInsecureUpstreamTls { get; init; }

    /// <summary>
    /// Kind follows from the type and is not serialized.
    /// </summary>
    [JsonIgnore]
    public override WorkloadKind Kind => WorkloadKind.Proxy;

    /// <inheritdoc />
    public bool Equals(ProxyWorkload? other)
    {
        // Upstreams is compared element by element, because a record's default equality would
        // compare the list reference. Any member added here must also go into GetHashCode.
        return other is not null
            && PreserveHostHeader == other.PreserveHostHeader
            && HealthPath == other.HealthPath
            && AllowInsecureUpstreamTls == other.AllowInsecureUpstreamTls
            && WorkloadEquality.SequenceEqual(Upstreams, other.Upstreams);
    }

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(
        PreserveHostHeader, HealthPath, AllowInsecureUpstreamTls,
        WorkloadEquality.Hash(Upstreams));
}
