using Brabevex.Engine.Language;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Kind-of links read off the corpus when no stored IS-A edge states them. Distributional
/// inclusion: a narrow term's contexts are mostly contexts of the broad term, and not the other
/// way round ("sparrow" ⊂ "bird"). Both words must be in the vocabulary and seen by the window.
/// </summary>
public static class TaxonomyInducer
{
    /// <summary>Share of the narrow term's PPMI mass the broad term must cover.</summary>
    public const double MinInclusion = 0.6;

    public sealed record Context(
        IWindowedCooccurrence Windowed,
        GrammarTriples.Store Grammar,
        Brabevex.Engine.Vocab.Vocab Vocab,
        ILanguage Language);

    public static bool IsDistributionalKindOf(Context ctx, string narrow, string broad)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(narrow);
        ArgumentNullException.ThrowIfNull(broad);
        if (string.Equals(narrow, broad, StringComparison.OrdinalIgnoreCase)) return false;
        if (!ctx.Vocab.TryGetId(narrow.ToLowerInvariant(), out uint n)
            || !ctx.Vocab.TryGetId(broad.ToLowerInvariant(), out uint b))
            return false;
        if (!ctx.Windowed.Has(n) || !ctx.Windowed.Has(b)) return false;
        double down = ctx.Windowed.Inclusion(n, b);
        return down >= MinInclusion && down > ctx.Windowed.Inclusion(b, n);
    }
}
