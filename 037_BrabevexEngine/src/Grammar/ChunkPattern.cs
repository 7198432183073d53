namespace Brabevex.Engine.Grammar;

using Brabevex.Engine.Tokens;

/// <summary>A pattern: a sequence of steps that produces a chunk.</summary>
public sealed record ChunkPattern {
    /// <summary>The chunk kind this pattern produces.</summary>
    public required ChunkKind Kind { get; init; }

    /// <summary>The matched sequence (what the cursor consumes).</summary>
    public required IReadOnlyList<PatternStep> Steps { get; init; }

    /// <summary>Minimum matched length; below it the pattern fails. Default one token.</summary>
    public int MinTokens { get; init; } = 1;

    /// <summary>How to pick the head token of the produced chunk.</summary>
    public required HeadSelector Head { get; init; }

    /// <summary>Classes that must NOT immediately follow the match (the cursor checks the next chunk; pre-token seam).</summary>
    public IReadOnlyList<OpClass> ForbidNext { get; init; } = [];

    /// <summary>Optional: a further chunk kind to apply after matching this pattern.</summary>
    public ChunkKind? AppendChunk { get; init; }
}
