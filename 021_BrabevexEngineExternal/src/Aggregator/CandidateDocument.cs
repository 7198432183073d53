using Newtonsoft.Json;

namespace Brabevex.Engine.External.Aggregator;

/// <summary>
/// One candidate document: a submitted triple plus submitter, host hash
/// and observation time. Read from newline-delimited JSON.
/// </summary>
public sealed class CandidateDocument
{
    /// <summary>Stable per-claim identity.</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Canonical subject surface.</summary>
    [JsonProperty("subject")]
    public string Subject { get; set; } = string.Empty;

    /// <summary>Normalized subject hash, kept alongside the surface.</summary>
    [JsonProperty("subject_hash")]
    public string SubjectHash { get; set; } = string.Empty;

    /// <summary>Triple relation, as the integer value of the relation enum.</summary>
    [JsonProperty("relation")]
    public int Relation { get; set; }

    /// <summary>Normalized verb phrase.</summary>
    [JsonProperty("verb")]
    public string Verb { get; set; } = string.Empty;

    /// <summary>Optional triple object surface.</summary>
    [JsonProperty("object")]
    public string? Object { get; set; }

    /// <summary>Submitter pseudonym.</summary>
    [JsonProperty("submitter")]
    public string Submitter { get; set; } = string.Empty;

    /// <summary>Hash of the submitting host.</summary>
    [JsonProperty("host_hash")]
    public ulong HostHash { get; set; }

    /// <summary>Source kind label. Defaults to "triple".</summary>
    [JsonProperty("kind")]
    public string Kind { get; set; } = "triple";

    /// <summary>Submitting node's per-claim reliability estimate.</summary>
    [JsonProperty("source_reliability")]
    public byte SourceReliability { get; set; }

    /// <summary>Submitter-supplied timestamp; <c>default</c> when absent.</summary>
    [JsonProperty("observed_at")]
    public DateTimeOffset ObservedAt { get; set; }
}
