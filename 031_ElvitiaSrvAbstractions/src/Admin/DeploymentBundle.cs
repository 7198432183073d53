using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>
/// A published version of a customer's site — tarball uploaded to the orchestrator, ready to
/// be pushed to nodes. Updates flow as new <see cref="DeploymentBundle"/>s superseding the
/// prior one.
/// </summary>
public sealed record DeploymentBundle
{
    /// <summary>Stable Elvitia-assigned id.</summary>
    public required string Id { get; init; }

    /// <summary>Site this bundle belongs to.</summary>
    public required string SiteId { get; init; }

    /// <summary>Workload kind — bundles for different kinds are not interchangeable.</summary>
    public required WorkloadKind Kind { get; init; }

    /// <summary>SHA-256 hex of the tarball bytes.</summary>
    public required string Hash { get; init; }

    /// <summary>Bytes the tarball occupies on disk, for capacity planning.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Orchestrator-local path or content-store key where the bytes live.</summary>
    public required string StoragePath { get; init; }

    /// <summary>Monotonic per-site version number.</summary>
    public int Version { get; init; }

    /// <summary>Free-form notes shown in the fleet UI's deployment history.</summary>
    public string? Notes { get; init; }

    /// <summary>Acting principal's id (an admin user, or empty for system-triggered).</summary>
    public string? UploadedBy { get; init; }

    /// <summary>Wall-clock timestamp on the orchestrator.</summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>True when this bundle has been pushed to nodes and is the live version.</summary>
    public bool IsActive { get; init; }
}
