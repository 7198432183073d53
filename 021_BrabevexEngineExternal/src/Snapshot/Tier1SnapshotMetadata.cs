using Newtonsoft.Json;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// One row in the <c>tier1_snapshots</c> Cosmos container — the manifest
/// of a published Tier-1 substrate version. The publisher upload writes one
/// of these every time it ships a new snapshot; the runtime loader reads the
/// active one (<see cref="IsActive"/> = true) on boot.
/// </summary>
/// <remarks>
/// <para>Partition key is <see cref="Version"/> so each snapshot lives in its
/// own partition — switching versions doesn't trigger a partition hot-spot.</para>
/// </remarks>
public sealed class Tier1SnapshotMetadata
{
    /// <summary>Logical id alias. Set by the publisher to the same value as
    /// <see cref="Version"/>; camelCase for Cosmos's reserved "id" field.</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Monotonic snapshot identifier, e.g. <c>"tier1-20260514-030100"</c>.</summary>
    [JsonProperty("snapshot_version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>Azure Blob URI (or any HTTPS URL) where the encrypted
    /// snapshot bytes live.</summary>
    [JsonProperty("blob_uri")]
    public string BlobUri { get; set; } = string.Empty;

    /// <summary>Lowercase hex SHA-256 of the encrypted blob (so clients can
    /// verify integrity after download without re-reading the blob).</summary>
    [JsonProperty("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Size of the encrypted blob, including the 28-byte nonce and tag header.
    /// </summary>
    [JsonProperty("size_bytes")] public long SizeBytes { get; set; }
    [JsonProperty("published_at")] public DateTimeOffset PublishedAt { get; set; }
    /// <summary>
    /// Several rows can be true at once until the publisher's deactivation pass finishes.
    /// </summary>
    [JsonProperty("is_active")] public bool IsActive { get; set; }
    /// <summary>
    /// Sum of triples across all articles at publish time, not the count of stored grammar triples.
    /// </summary>
    [JsonProperty("triple_count")] public int TripleCount { get; set; }
    /// <summary>
    /// Manifest field names are snake_case and must match the Cosmos query on is_active.
    /// </summary>
    [JsonProperty("vocab_size")] public int VocabSize { get; set; }

    /// <summary>Which key version was used to encrypt this blob
    /// (e.g. <c>"v1"</c>).</summary>
    [JsonProperty("key_id")] public string KeyId { get; set; } = string.Empty;
}
