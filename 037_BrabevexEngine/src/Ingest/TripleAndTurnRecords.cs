using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brabevex.Engine.Ingest;

/// <summary>A parsed claim in subject–attribute–value triple form.</summary>
public sealed record TripleRecord : JsonlRecord
{
    /// <summary>The claim's subject surface string.</summary>
    [JsonPropertyName("subj")]
    public string Subject { get; init; } = string.Empty;

    /// <summary>The claim's attribute (predicate) surface string.</summary>
    [JsonPropertyName("attr")]
    public string Attribute { get; init; } = string.Empty;

    /// <summary>The claim's value (object) surface string.</summary>
    [JsonPropertyName("val")]
    public string Value { get; init; } = string.Empty;
}

/// <summary>
/// A conversation script: ordered user/agent utterances for the agent to replay.
/// </summary>
public sealed record TurnsRecord : JsonlRecord
{
    /// <summary>True when the line came from the canned conversation corpus.</summary>
    [JsonPropertyName("canned")]
    public bool Canned { get; init; }

    /// <summary>Coarse provenance label for which corpus family the lines came from.</summary>
    [JsonPropertyName("sourceClass")]
    public string SourceClass { get; init; } = string.Empty;

    /// <summary>The user/agent utterance pairs in script order.</summary>
    [JsonPropertyName("turns")]
    public List<TurnEntry> Turns { get; init; } = new();
}

/// <summary>A single user→agent utterance entry of a <see cref="TurnsRecord"/> script.</summary>
public sealed record TurnEntry
{
    /// <summary>The user utterance the agent is meant to answer.</summary>
    [JsonPropertyName("u")]
    public string User { get; init; }

    /// <summary>The agent reply for this utterance.</summary>
    [JsonPropertyName("a")]
    public string Agent { get; init; }
}
