/*
 * Makes sure the database named in the options and every container in BrabevexContainers.AllSpecs
 * exist. EnsureCreatedAsync creates the database first, then each container one at a time in list
 * order, and returns the database handle.
 */
using Microsoft.Azure.Cosmos;

namespace Brabevex.Engine.External.CosmosDb;

/// <summary>
/// Creates the Brabevex database and the containers listed in
/// <see cref="BrabevexContainers.AllSpecs"/> if they don't already exist.
/// Idempotent — safe to call every run.
/// </summary>
public sealed class BrabevexCosmosBootstrapper
{
    private readonly CosmosClient _client;
    private readonly CosmosOptions _options;

    public BrabevexCosmosBootstrapper(CosmosClient client, CosmosOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(options);
        _client = client;
        _options = options;
    }

    public async Task<Database> EnsureCreatedAsync(CancellationToken ct = default)
    {
        DatabaseResponse db = await _client
            .CreateDatabaseIfNotExistsAsync(_options.DatabaseName, cancellationToken: ct)
            .ConfigureAwait(false);

        foreach (ContainerSpec spec in BrabevexContainers.AllSpecs)
        {
            ContainerProperties props = new(spec.Name, spec.PartitionKeyPath);
            // DefaultTimeToLive is set only when the spec gives a value; otherwise it is left
            // unset.
            if (spec.TimeToLiveSeconds is int ttl)
                props.DefaultTimeToLive = ttl;

            // An existing container is left as it is, so changed spec settings are not applied to
            // it.
            await db.Database
                .CreateContainerIfNotExistsAsync(props, cancellationToken: ct)
                .ConfigureAwait(false);
        }

        return db.Database;
    }
}
