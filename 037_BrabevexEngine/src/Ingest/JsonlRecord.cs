using System.Text.Json.Serialization;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Base record shape for JSONL records read by <see cref="JsonlIngest"/>. Optional telemetry
/// fields on the corpus (<c>text_hash</c>, <c>source_idxs</c>,
/// <c>backing_triple_qid</c>, <c>source_row_id</c>, etc.) are ignored without error because
/// <c>System.Text.Json</c> default deserialization skips properties that are not declared on
/// the target record. Unknown record types and malformed lines are tolerated and counted by
/// the ingest path; the schema does not model those because the reader inspects the raw type
/// discriminator before dispatching.
/// </summary>
public abstract record JsonlRecord
{
    /// <summary>
    /// The type discriminator the reader checks on each raw line before dispatching.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;
}

/// <summary>
/// Frame record: declarative narrative sentence plus integer repetition count. <c>Reps</c>
/// defaults to 1; values out of range or missing are treated as 1 by the ingest path.
/// </summary>
public sealed record FrameRecord : JsonlRecord
{
    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// This default applies only when the key is absent; JsonlIngest rejects non-positive or
    /// unparsable values on its own.
    /// </summary>
    [JsonPropertyName("reps")]
    public int Reps { get; init; } = 1;
}

/// <summary>
/// Tag record: explicit part-of-speech override for one lowercased surface form. Class names
/// resolve case-insensitively at ingest time through <c>Enum.TryParse&lt;OpClass&gt;</c>;
/// unrecognized class names count as malformed lines. Later tags on the same surface overwrite
/// earlier ones through the vocab classifier.
/// </summary>
public sealed record TagRecord : JsonlRecord
{
    [JsonPropertyName("word")]
    public string Word { get; init; } = string.Empty;

    /// <summary>
    /// Names an OpClass member, matched without regard to case.
    /// </summary>
    [JsonPropertyName("class")]
    public string Class { get; init; } = string.Empty;
}
