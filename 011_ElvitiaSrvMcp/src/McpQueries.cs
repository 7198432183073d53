using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Mcp;

/// <summary>Compact, AI-readable snapshot of the whole cluster.</summary>
public sealed record ClusterStatus
{
    public int TotalSites { get; init; }
    public int RunningSites { get; init; }
    public int TotalNodes { get; init; }
    public int ReadyNodes { get; init; }
    public long ConfigVersion { get; init; }
}

/// <summary>One site, projected for AI consumption.</summary>
public sealed record SiteSummary
{
    public required string Id { get; init; }
    public required string Slug { get; init; }
    public required string Name { get; init; }
    public required string State { get; init; }
    public required string Kind { get; init; }
    public required IReadOnlyList<string> Bindings { get; init; }
    /// <summary>Bootstrap API key for this AlnoVio site. Null for non-DB sites.</summary>
    public string? AlnoVioBootstrapToken { get; init; }
    /// <summary>Node this site is pinned to, or null when unpinned (default placement).</summary>
    public string? PinnedNodeId { get; init; }

    internal static SiteSummary From(Site site) => new()
    {
        Id = site.Id,
        Slug = site.Slug,
        Name = site.Name,
        State = site.DesiredState.ToString(),
        Kind = site.Workload.Kind.ToString(),
        Bindings = [.. site.Bindings.Select(b => b.Host + b.PathPrefix)],
        AlnoVioBootstrapToken = site.AlnoVioBootstrapToken,
        PinnedNodeId = site.Policy.PinnedNodeId,
    };
}

/// <summary>One node, projected for AI consumption.</summary>
public sealed record NodeSummary
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Health { get; init; }
    public required string Endpoint { get; init; }
    public int Cores { get; init; }
    public int InFlight { get; init; }
    public double LatencyMillis { get; init; }
    /// <summary>
    /// This is set only through From; a summary built any other way leaves it null.
    /// </summary>
    public string LastSeen { get; init; } = default!;
    /// <summary>elvitia-node binary version, or null when not (re-)reported.</summary>
    public string? Version { get; init; }
    /// <summary>Locally-pinned alnovio build version, or null when not running a AlnoVio site.</summary>
    public string? DdbVersion { get; init; }
    /// <summary>Background-deployed sites still running on an older version — self-heal next time each has a request (§3.2).</summary>
    public IReadOnlyList<StaleSiteRelease> StaleSites { get; init; } = Array.Empty<StaleSiteRelease>();

    internal static NodeSummary From(NodeDescriptor node) => new()
    {
        Id = node.Id,
        Name = node.Name,
        Health = node.Health.ToString(),
        Endpoint = node.Endpoint.ToString(),
        Cores = node.Capacity.ProcessorCount,
        InFlight = node.Load.InFlight,
        LatencyMillis = node.Load.EwmaLatencyMicros / 1000.0,
        LastSeen = node.LastSeenUtc.ToString("u", CultureInfo.InvariantCulture),
        Version = node.Version,
        DdbVersion = node.DdbVersion,
        StaleSites = node.StaleSites ?? Array.Empty<StaleSiteRelease>(),
    };
}

/// <summary>One certificate, projected for AI consumption.</summary>
public sealed record CertificateSummary
{
    public required string Id { get; init; }
    public required IReadOnlyList<string> Names { get; init; }
    public required string Source { get; init; }
    public required string Expires { get; init; }
    public string? Revoked { get; init; }

    internal static CertificateSummary From(CertificateDescriptor certificate) => new()
    {
        Id = certificate.Id,
        Names = certificate.SubjectNames,
        Source = certificate.Source.ToString(),
        Expires = certificate.NotAfterUtc.ToString("u", CultureInfo.InvariantCulture),
        Revoked = certificate.RevokedUtc?.ToString("u", CultureInfo.InvariantCulture),
    };
}
