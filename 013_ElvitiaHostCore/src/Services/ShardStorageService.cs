using Elvitia.Host.Core.Services.Interfaces;

namespace Elvitia.Host.Core.Services;

/// <summary>Where this host keeps the storage shards it holds: "shards" under the root folder.</summary>
public class ShardStorageService
{
    private readonly ISettingsService _settings;

    public ShardStorageService(ISettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>The shard's file, or null when the id is no plain file name.</summary>
    public string? GetShardPath(string shardId)
    {
        if (string.IsNullOrWhiteSpace(shardId) || shardId != Path.GetFileName(shardId)) return null;
        return Path.Combine(_settings.GetRootFolder(), "shards", shardId);
    }
}
