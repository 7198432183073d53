using System.Text.Json.Serialization;

namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// A Elvitia DB instance: a database plus its token database, either as plain
/// paths or as content-addressed packages (SITES.md §6.4), served by the
/// Elvitia DB host executable.
/// </summary>
public sealed record AlnoVioWorkload : SiteWorkload
{
    /// <summary>
    /// Paths and package fields default to empty, not null. UsesPackages checks only the package
    /// IDs, so it is true whenever either ID is non-empty, even if paths are also set.
    /// </summary>
    public string DatabasePath { get; init; } = string.Empty;

    public string TokensPath { get; init; } = string.Empty;

    /// <summary>
    /// Content ID of the database package (SITES.md §6.4), with
    /// <see cref="DatabasePackageHash"/>.
    /// </summary>
    public string DatabasePackageId { get; init; } = string.Empty;

    public string DatabasePackageHash { get; init; } = string.Empty;

    public string TokensPackageId { get; init; } = string.Empty;

    public string TokensPackageHash { get; init; } = string.Empty;

    /// <summary>The Elvitia DB host/protocol executable (SITES.md §4.2.1).</summary>
    public string ExecutablePath { get; init; } = string.Empty;

    public bool AgentSchema { get; init; }

    /// <summary>The pinned UDF source tree (SITES.md §4.2.1), if any.</summary>
    public string? UdfDirectory { get; init; }

    /// <summary>
    /// The readiness default here is "/health", while ManagedAppWorkload defaults to "/".
    /// </summary>
    public string ReadinessPath { get; init; } = "/health";

    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public int InstancesPerNode { get; init; } = 1;

    /// <summary>
    /// True when the database or the token database is given as a package.
    /// </summary>
    [JsonIgnore]
    public bool UsesPackages => !string.IsNullOrEmpty(DatabasePackageId) || !string.IsNullOrEmpty(TokensPackageId);

    /// <summary>
    /// Kind and UsesPackages are both derived, so neither is written to JSON.
    /// </summary>
    [JsonIgnore]
    public override WorkloadKind Kind => WorkloadKind.AlnoVio;

    /// <inheritdoc />
    public bool Equals(AlnoVioWorkload? other)
    {
        // Every member is a scalar or a string, so plain == is enough here. UsesPackages and Kind
        // are derived from other members and are not compared.
        return other is not null
            && DatabasePath == other.DatabasePath
            && TokensPath == other.TokensPath
            && DatabasePackageId == other.DatabasePackageId
            && DatabasePackageHash == other.DatabasePackageHash
            && TokensPackageId == other.TokensPackageId
            && TokensPackageHash == other.TokensPackageHash
            && ExecutablePath == other.ExecutablePath
            && AgentSchema == other.AgentSchema
            && UdfDirectory == other.UdfDirectory
            && ReadinessPath == other.ReadinessPath
            && StartupTimeout == other.StartupTimeout
            && InstancesPerNode == other.InstancesPerNode;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // This must hash exactly the members Equals compares, so that equal workloads get equal
        // hashes.
        var hash = new HashCode();
        hash.Add(DatabasePath);
        hash.Add(TokensPath);
        hash.Add(DatabasePackageId);
        hash.Add(DatabasePackageHash);
        hash.Add(TokensPackageId);
        hash.Add(TokensPackageHash);
        hash.Add(ExecutablePath);
        hash.Add(AgentSchema);
        hash.Add(UdfDirectory);
        hash.Add(ReadinessPath);
        hash.Add(StartupTimeout);
        hash.Add(InstancesPerNode);
        return hash.ToHashCode();
    }
}
