using Microsoft.Azure.Cosmos;

namespace Brabevex.Engine.External.CosmosDb;

/// <summary>
/// Constructs the single shared <see cref="CosmosClient"/> for Brabevex in Direct
/// mode, with camelCase property names and null values omitted.
/// </summary>
public static class BrabevexCosmosFactory
{
    public static CosmosClient CreateClient(CosmosOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Fails here rather than inside the client constructor so the message names the
        // configuration key to set.
        if (string.IsNullOrEmpty(options.ConnectionString))
        {
            throw new InvalidOperationException(
                "Cosmos connection string not configured. Set Brabevex:CosmosDb:ConnectionString " +
                "via user-secrets or appsettings.");
        }

        // The camelCase policy and null omission apply to every document sent through this client,
        // so stored property names depend on these settings.
        CosmosClientOptions clientOptions = new()
        {
            ConnectionMode = ConnectionMode.Direct,
            SerializerOptions = new CosmosSerializationOptions
            {
                PropertyNamingPolicy = CosmosPropertyNamingPolicy.CamelCase,
                IgnoreNullValues = true
            },
            ApplicationName = "brabevex"
        };

        return new CosmosClient(options.ConnectionString, clientOptions);
    }
}
