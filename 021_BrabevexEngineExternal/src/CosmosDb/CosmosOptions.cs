/*
 * Holds Cosmos DB settings and the fixed container layout: CosmosOptions carries the connection
 * string and database name, while BrabevexContainers pairs each container name constant with its
 * partition key path and an optional time-to-live in AllSpecs.
 */
namespace Brabevex.Engine.External.CosmosDb;

public sealed class CosmosOptions
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;
    /// <summary>
    /// DatabaseName defaults to the constant below, so an unset value still names the "brabevex"
    /// database.
    /// </summary>
    public string DatabaseName { get; set; } = DefaultDatabaseName;
    public const string DefaultDatabaseName = "brabevex";
}

public static class BrabevexContainers
{
    public const string Tier1Candidates       = "tier1_candidates";
    public const string Tier1Snapshots        = "tier1_snapshots";
    public const string Tier1ThresholdConfig  = "tier1_threshold_config";
    public const string Tier2CArticles        = "tier2c_articles";
    public const string Tier2CSessionState    = "tier2c_session_state";
    public const string Primers               = "primers";
    public const string PrimerExecutions      = "primer_executions";
    public const string DeltaAudit            = "delta_audit";

    /// <summary>
    /// Has eight entries, one per constant above; only the candidates and delta-audit containers
    /// carry a time-to-live: 30 days (2,592,000 seconds) and 90 days (7,776,000 seconds).
    /// </summary>
    public static IReadOnlyList<ContainerSpec> AllSpecs { get; } = new[]
    {
        new ContainerSpec(Tier1Candidates,      PartitionKeyPath: "/subject_hash", TimeToLiveSeconds: 30 * 24 * 3600),
        new ContainerSpec(Tier1Snapshots,       PartitionKeyPath: "/snapshot_version"),
        new ContainerSpec(Tier1ThresholdConfig, PartitionKeyPath: "/id"),
        new ContainerSpec(Tier2CArticles,       PartitionKeyPath: "/account_id"),
        new ContainerSpec(Tier2CSessionState,   PartitionKeyPath: "/account_id"),
        new ContainerSpec(Primers,              PartitionKeyPath: "/category"),
        new ContainerSpec(PrimerExecutions,     PartitionKeyPath: "/account_id"),
        new ContainerSpec(DeltaAudit,           PartitionKeyPath: "/submission_day", TimeToLiveSeconds: 90 * 24 * 3600),
    };
}

/// <summary>
/// TimeToLiveSeconds stays null unless given, as in six of the eight AllSpecs entries.
/// </summary>
public sealed record ContainerSpec(
    string Name,
    string PartitionKeyPath,
    int? TimeToLiveSeconds = null);
