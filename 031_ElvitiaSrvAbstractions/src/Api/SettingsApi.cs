/*
 * Defines the records a settings API returns and accepts: provider credential key lists, trusted
 * proxy settings and their update, and a version report for the control component and its nodes.
 * The static Build on IComponentVersionsView turns node descriptors into that report, filtering,
 * ordering and marking each node against an optional latest version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Elvitia.Srv.Abstractions.Nodes;

namespace Elvitia.Srv.Abstractions.Api;

public sealed record ProviderCredentialsResponse
{
    public required string Provider { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a response built without keys never carries a null list.
    /// </summary>
    public IReadOnlyList<string> Keys { get; init; } = Array.Empty<string>();
}

public sealed record TrustedProxiesSetting
{
    public IReadOnlyList<string> Stored { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Startup { get; init; } = Array.Empty<string>();

    /// <summary>
    /// This flag and NodeAddressesTrusted both default to true when an initializer leaves them
    /// unset.
    /// </summary>
    public bool LoopbackTrusted { get; init; } = true;

    public bool NodeAddressesTrusted { get; init; } = true;
}

public sealed record TrustedProxiesUpdate
{
    public IReadOnlyList<string> Entries { get; init; }
}

public sealed record ComponentVersions
{
    public required string Control { get; init; }

    public string? Latest { get; init; }

    public required UpdateSettingsView Updates { get; init; }

    public IReadOnlyList<ComponentVersion> Nodes { get; init; } = Array.Empty<ComponentVersion>();
}

public sealed record ComponentVersion
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Role { get; init; }

    public string? Version { get; init; }

    public string? DdbVersion { get; init; }

    public required string Health { get; init; }

    public DateTimeOffset? LastSeenUtc { get; init; }

    public bool UpToDate { get; init; }
}

public sealed record UpdateSettingsView
{
    public bool Enabled { get; init; }

    public bool Configured { get; init; }

    public string Server { get; init; }

    public string Repository { get; init; }

    public TimeSpan CheckInterval { get; init; }

    public bool IncludePrereleases { get; init; }

    public bool HasToken { get; init; }
}

public interface IComponentVersionsView
{
    Task<ComponentVersions> GetAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Nodes whose health is Departed are left out. Entries with any role other than Node sort
    /// before Node entries, and ties sort by name with ordinal comparison, so "B" comes before "a".
    /// When latest is null, every node counts as up to date. Otherwise a node's version must pass
    /// SrvVersion.IsStamp and compare at or above latest, so a node with a null or unrecognised
    /// version is never up to date.
    /// </summary>
    public static ComponentVersions Build(
        string control,
        string? latest,
        UpdateSettingsView updates,
        IEnumerable<NodeDescriptor> nodes)
    {
        var versions = new ComponentVersions
        {
            Control = control,
            Latest = latest,
            Updates = updates,
            Nodes =
            [
                .. nodes
                    .Where(n => n.Health != NodeHealth.Departed)
                    .OrderBy(n => n.Role == NodeRole.Node ? 1 : 0)
                    .ThenBy(n => n.Name, StringComparer.Ordinal)
                    .Select(n => new ComponentVersion
                    {
                        Id = n.Id,
                        Name = n.Name,
                        Role = n.Role.ToString(),
                        Version = n.Version,
                        DdbVersion = n.DdbVersion,
                        Health = n.Health.ToString(),
                        LastSeenUtc = n.LastSeenUtc,
                        UpToDate = latest is null
                            || (SrvVersion.IsStamp(n.Version) && SrvVersion.Compare(n.Version!, latest) >= 0),
                    }),
            ],
        };
        return versions;
    }
}
