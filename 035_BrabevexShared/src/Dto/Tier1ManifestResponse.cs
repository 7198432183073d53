using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Wire shape for <c>GET /sense/tier1/manifest</c> — the signed index pointing at the active
/// Tier-1 snapshot blob.
/// </summary>
/// <param name="Version">Snapshot version (e.g. "v0.1.0-rc1").</param>
/// <param name="BlobUri">Absolute URI to the encrypted Tier-1 blob.</param>
/// <param name="Sha256">Hex SHA-256 of the encrypted Tier-1 blob.</param>
/// <param name="SizeBytes">Encrypted Tier-1 blob size in bytes.</param>
/// <param name="KeyId">Key id the blob was sealed with.</param>
/// <param name="PublishedAt">UTC timestamp the snapshot was published.</param>
public sealed record Tier1ManifestResponse(
    string Version,
    string BlobUri,
    string Sha256,
    long SizeBytes,
    string KeyId,
    DateTimeOffset PublishedAt)
{
    /// <summary>Snapshot version (e.g. "v0.1.0-rc1").</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = Version;

    /// <summary>Absolute URI to the encrypted Tier-1 blob.</summary>
    [JsonPropertyName("blob_uri")]
    public string BlobUri { get; init; } = BlobUri;

    /// <summary>Hex SHA-256 of the encrypted Tier-1 blob.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;

    /// <summary>Encrypted Tier-1 blob size in bytes.</summary>
    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; } = SizeBytes;

    /// <summary>Key id the blob was sealed with.</summary>
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; } = KeyId;

    /// <summary>UTC timestamp the snapshot was published.</summary>
    [JsonPropertyName("published_at")]
    public DateTimeOffset PublishedAt { get; init; } = PublishedAt;
}
