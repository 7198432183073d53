using Brabevex.Engine.Reason.Concepts;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason;

/// <summary>A single exchange with its trace, held in-memory per session.</summary>
public sealed class Turn
{
    /// <summary>
    /// Index, Intent and Prompt are required, so a Turn cannot be built without them. Prompt stays
    /// settable after construction and Response starts empty.
    /// </summary>
    public required int Index { get; init; }
    public required string Intent { get; init; }
    public required string Prompt { get; set; }
    public string Response { get; set; } = string.Empty;
    public IReadOnlyList<string> Citations { get; set; } = Array.Empty<string>();
    /// <summary>Brainstorm theme-graph hits surfaced under this turn's reply;
    /// empty otherwise.</summary>
    public IReadOnlyList<ConceptHint> Concepts { get; set; } = Array.Empty<ConceptHint>();
    /// <summary>
    /// Collection members default to empty arrays, never null, so readers can enumerate them
    /// without a null check.
    /// </summary>
    public IReadOnlyList<Tracing.InferenceRecord> Inferences { get; set; } = Array.Empty<Tracing.InferenceRecord>();

    /// <summary>The brainstorm breakdown over this turn's body when the
    /// verifier sweep ran on it (research-brainstorm bodies only);
    /// null otherwise (copy §6.5).</summary>
    public Brabevex.Engine.Reason.Brainstorm.BrainstormBreakdown? Brainstorm { get; set; }
    /// <summary>The user's reaction to this turn: null until they react.</summary>
    public string? Feedback { get; set; }
}
