using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Lexicon;

/// <summary>
/// One sense of a lemma: a small numeric <see cref="Id"/> (unique within that lemma)
/// and a human-readable <see cref="Gloss"/> for tooling/UI display.
/// </summary>
public sealed record Sense(byte Id, string Gloss);

/// <summary>
/// One comparison axis for a comparative/superlative form: its <see cref="Degree"/>,
/// the attributes it measures, its polarity, and whether its magnitude scales cleanly
/// with the target's actual value.
/// </summary>
public sealed record ComparativeSense(
    Degree Degree,
    IReadOnlyList<string> Attributes,
    Polarity Polarity,
    bool Gradable);
