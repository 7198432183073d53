using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Mcp;

/// <summary>Who the current tool call acts as; null when the call carries no agent identity.</summary>
public interface IAgentContext
{
    Task<Principal?> ResolveAsync(CancellationToken cancellationToken);
}

/// <summary>Publishes a new desired-state snapshot after a change; returns its config version.</summary>
public interface IConfigPublisher
{
    Task<long> PublishAsync(CancellationToken cancellationToken);
}

/// <summary>Packs, records and activates a site's releases.</summary>
public interface IBundleDeployer
{
    Task<DeploymentBundle> DeployAsync(Site site, string sourcePath, bool activate, string? notes, string? uploadedBy, CancellationToken cancellationToken);

    Task ActivateAsync(Site site, DeploymentBundle bundle, CancellationToken cancellationToken);
}

/// <summary>Revokes an internal-CA certificate and republishes trust.</summary>
public interface ICertificateRevoker
{
    Task<CertificateRevocationResult> RevokeAsync(string certificateId, RevocationReason reason, CancellationToken cancellationToken);
}

/// <summary>What a revocation did: revoked (possibly already), or why not.</summary>
public sealed record CertificateRevocationResult(bool Revoked, bool AlreadyRevoked, string? Problem);

/// <summary>The stored trusted-proxy list, read and replaced whole.</summary>
public interface ITrustedProxySettings
{
    Task<TrustedProxiesSetting> GetAsync(CancellationToken cancellationToken);

    Task<TrustedProxiesChange> SetAsync(IReadOnlyList<string> normalized, CancellationToken cancellationToken);
}

/// <summary>A replaced trusted-proxy list: the stored entries before, and the setting now.</summary>
public sealed record TrustedProxiesChange(IReadOnlyList<string> Old, TrustedProxiesSetting Current);

/// <summary>Traffic over a window, projected for AI consumption.</summary>
public sealed record AnalyticsSummary
{
    public required string Window { get; init; }
    public long Requests { get; init; }
    public long ClientErrors { get; init; }
    public long ServerErrors { get; init; }
    public long UniqueClients { get; init; }
    public long ResponseBytes { get; init; }
    public double P50Millis { get; init; }
    public double P95Millis { get; init; }
    public double P99Millis { get; init; }
    public double MaxMillis { get; init; }
    public string? Note { get; init; }
}

/// <summary>One release of a site, projected for AI consumption.</summary>
public sealed record BundleSummary
{
    public required string Id { get; init; }
    public required string Site { get; init; }
    public int Version { get; init; }
    public required string Hash { get; init; }
    public long SizeBytes { get; init; }
    public string? UploadedBy { get; init; }
    public required string Created { get; init; }
    public bool IsActive { get; init; }
}
