namespace Elvitia.Srv.Abstractions.Api;

using System;
using System.Collections.Generic;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Config;

/// <summary>Database-server origin + connectivity info. The CLI
/// uses it to point Elvitia Host Apps at a self-hosted database server.</summary>
public sealed record AlnoVioOrigin
{
    /// <summary>Public URL clients connect to (TLS FQDN when self-hosted, or
    /// <c>http://localhost:PORT</c> for loopback).</summary>
    public required string Url { get; init; }
    /// <summary>Server's stable hint identifier (the cert's Site_ID).</summary>
    public required string SiteId { get; init; }
    /// <summary>Bare host label (no scheme, no port) — useful for displays.</summary>
    public required string Slug { get; init; }
    /// <summary>True when <see cref="Url"/> is <c>http://localhost:PORT</c>.</summary>
    public bool Loopback { get; init; }
}

/// <summary>Returned by "show once" mints (API tokens, future node enrollment codes).</summary>
public sealed record TokenCreatedResponse
{
    /// <summary>
    /// This is the plaintext secret, which appears only in this mint response. Created carries the
    /// stored token's metadata alongside it.
    /// </summary>
    public required string Token { get; init; }
    public required ApiToken Created { get; init; }
}

/// <summary>Minimal status payload for the admin API's info endpoint.</summary>
public sealed record ServerInfo
{
    public required string Version { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }
}

/// <summary>Self-update: the build identity each relay reports, so the control
/// plane can list cluster members' versions and only offer a self-update to a
/// clean install tracking the repo's default branch.</summary>
public sealed record ClusterUpdateStatus
{
    /// <summary>The package version the running binary was built as.</summary>
    public required string Running { get; init; }
    /// <summary>The package version the install was advertised — the leader's,
    /// via the cluster-config manager (the rollout target), distinct from
    /// <see cref="Running"/>.</summary>
    public string? Advertised { get; init; }
    /// <summary>The resolved <c>v{major}.{minor}.{patch}.{build}</c> git tag the
    /// install tracks.</summary>
    public string? Git { get; init; }
    /// <summary>The repo the updater pulls from — the reported owner/repo:branch
    /// for a clean tracking install, or the fixed default for a manual install.</summary>
    public required string Repository { get; init; }
}

/// <summary>The revoke request body
/// (<c>POST /api/v1/domain-certs/revoke/{id}</c>).</summary>
public sealed record RevokeCertificateBody
{
    /// <summary>
    /// Reason has no initializer, so an omitted reason deserializes as the enum's zero-valued
    /// member.
    /// </summary>
    public RevocationReason Reason { get; init; }
}

/// <summary>The revoke response: the (now-revoked) cert's id, plus whether it was
/// already revoked (idempotent — revoking twice is a no-op, not an error).</summary>
public sealed record RevokeCertificateResponse
{
    public required string Id { get; init; }
    public required bool Revoked { get; init; }
    /// <summary>
    /// This is true when the cert was already revoked before this call. The repeat call still
    /// succeeds, and Revoked still reports true.
    /// </summary>
    public bool AlreadyRevoked { get; init; }
}

/// <summary>The clear-logs response: how many log entries were removed.</summary>
public sealed record ClearLogsResponse
{
    public int Cleared { get; init; }
}

/// <summary>The analytics response: the aggregate roll-up AND the per-hour
/// series in one envelope, so a CLI/MCP client can both read the totals and
/// chart the timeline.</summary>
public sealed record AnalyticsResponse
{
    /// <summary>
    /// Summary is neither required nor initialized, so a body without it leaves the default
    /// AnalyticsRollup value rather than failing to deserialize.
    /// </summary>
    public AnalyticsRollup Summary { get; init; }
    /// <summary>
    /// These are the per-hour rollups. The empty-array default lets a body that omits the series
    /// enumerate as no hours instead of null.
    /// </summary>
    public IReadOnlyList<AnalyticsRollup> Buckets { get; init; } = System.Array.Empty<AnalyticsRollup>();
}

/// <summary>POST /api/v1/cluster/rollout/retry response: generation/config let the
/// operator sanity check the live cluster shape in the same response.</summary>
public sealed record RolloutRetryResponse
{
    /// <summary>
    /// Generation and ConfigVersion are read back after the retry is triggered, so the operator can
    /// compare them against the expected cluster state.
    /// </summary>
    public long Generation { get; init; }
    public long ConfigVersion { get; init; }
}

/// <summary>Central enrollment: POST /api/v1/join-token response.</summary>
public sealed record JoinTokenResponse
{
    /// <summary>The single-use bootstrap key. Shown once.</summary>
    public string? JoinToken { get; init; }
}
