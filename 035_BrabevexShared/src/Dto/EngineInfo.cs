using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Wire shape for <c>GET /info</c> — sizes of the loaded engine bundle plus the active
/// Tier-1 snapshot version.
/// </summary>
/// <param name="Version">Sense engine version (e.g. "0.2.0").</param>
/// <param name="VocabSize">Vocabulary size as read from the bundle.</param>
/// <param name="ArticleCount">Article count as read from the bundle.</param>
/// <param name="TripleCount">Tier-1 relation count.</param>
/// <param name="Tier1SnapshotVersion">Active Tier-1 snapshot version (e.g. "v0.1.0-rc1"), or empty when none loaded.</param>
public sealed record EngineInfo(
    string Version,
    int VocabSize,
    int ArticleCount,
    int TripleCount,
    string Tier1SnapshotVersion)
{
    /// <summary>Sense engine version (e.g. "0.2.0").</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = Version;

    /// <summary>Vocabulary size as read from the bundle.</summary>
    [JsonPropertyName("vocab_size")]
    public int VocabSize { get; init; } = VocabSize;

    /// <summary>Article count as read from the bundle.</summary>
    [JsonPropertyName("article_count")]
    public int ArticleCount { get; init; } = ArticleCount;

    /// <summary>Tier-1 relation count.</summary>
    [JsonPropertyName("triple_count")]
    public int TripleCount { get; init; } = TripleCount;

    /// <summary>Active Tier-1 snapshot version (e.g. "v0.1.0-rc1"), or empty when none loaded.</summary>
    [JsonPropertyName("tier1_snapshot_version")]
    public string Tier1SnapshotVersion { get; init; } = Tier1SnapshotVersion;
}
