using System.Text.Json.Serialization;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// An arbitrary server-side application the Elvitia platform deploys and
/// supervises (SITES.md §5). <see cref="Entrypoint"/> names what inside the
/// bundle to launch.
/// </summary>
public sealed record ManagedAppWorkload : SiteWorkload
{
    /// <summary>
    /// The bundle's content-addressed ID (<c>dt:content:blake3:…</c>).
    /// </summary>
    public required string BundleId { get; init; }

    public required string BundleHash { get; init; }

    /// <summary>
    /// The entrypoint inside the bundle to launch (SITES.md §5.1).
    /// </summary>
    public string Entrypoint { get; init; } = "";

    /// <summary>Runtime arguments; the bundle's contract, not shell syntax.</summary>
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Plain (non-secret) environment variables for the instance.
    /// </summary>
    public IReadOnlyDictionary<string, string> Environment { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Site IDs of Elvitia DB sites this app is permitted to dial (SITES.md §5.5).
    /// </summary>
    public IReadOnlyList<string> LinkedAlnoVioSiteIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// By default one instance runs per node.
    /// </summary>
    public int InstancesPerNode { get; init; } = 1;

    public string ReadinessPath { get; init; } = "/";

    /// <summary>
    /// By default each instance gets 30 seconds to start.
    /// </summary>
    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public long? MemoryLimitBytes { get; init; }

    /// <summary>
    /// Kind follows from the type and is not serialized.
    /// </summary>
    [JsonIgnore]
    public override WorkloadKind Kind => WorkloadKind.ManagedApp;

    /// <inheritdoc />
    public bool Equals(ManagedAppWorkload? other)
    {
        // The lists and the environment map are compared by contents through WorkloadEquality, not
        // by reference. Keep this member list identical to the one in GetHashCode.
        return other is not null
            && BundleId == other.BundleId
            && BundleHash == other.BundleHash
            && Entrypoint == other.Entrypoint
            && InstancesPerNode == other.InstancesPerNode
            && ReadinessPath == other.ReadinessPath
            && StartupTimeout == other.StartupTimeout
            && MemoryLimitBytes == other.MemoryLimitBytes
            && WorkloadEquality.SequenceEqual(Arguments, other.Arguments)
            && WorkloadEquality.MapEqual(Environment, other.Environment)
            && WorkloadEquality.SequenceEqual(LinkedAlnoVioSiteIds, other.LinkedAlnoVioSiteIds);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // This adds exactly the members Equals compares. If one side gains a member and the other
        // does not, equal workloads could produce different hashes and break dictionary and set
        // lookups.
        var hash = new HashCode();
        hash.Add(BundleId);
        hash.Add(BundleHash);
        hash.Add(Entrypoint);
        hash.Add(InstancesPerNode);
        hash.Add(ReadinessPath);
        hash.Add(StartupTimeout);
        hash.Add(MemoryLimitBytes);
        hash.Add(WorkloadEquality.Hash(Arguments));
        hash.Add(WorkloadEquality.MapHash(Environment));
        hash.Add(WorkloadEquality.Hash(LinkedAlnoVioSiteIds));
        return hash.ToHashCode();
    }
}
