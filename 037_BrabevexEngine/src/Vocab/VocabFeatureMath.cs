using System.Numerics;
using Brabevex.Engine.Lexicon;

namespace Brabevex.Engine.Vocab;

/// <summary>
/// Feature look-ups by surface: the vocab row's learned/stamped <see cref="LexFeature"/> bits
/// united with the bundled seed lexicon's bits. With no vocab, only the bundled lexicon answers.
/// </summary>
public static class VocabFeatureMath
{
    private const LexFeature KindBits =
        LexFeature.KindPerson | LexFeature.KindPlace | LexFeature.KindThing | LexFeature.KindIdea | LexFeature.KindEvent;

    /// <summary>Closed-class-like heads that rarely name a definitional kind.</summary>
    private const LexFeature NonKindHeadBits =
        LexFeature.PartitiveNoun | LexFeature.TemporalNoun | LexFeature.TemporalHead | LexFeature.MeronymHead
        | LexFeature.JunkKindApposition | LexFeature.DiscourseFiller | LexFeature.MetaTaxonomic;

    /// <summary>Penalty for a non-kind head: one corpus occurrence of a head is worth 20.</summary>
    private const int NonKindHeadPenalty = 20;

    /// <summary>Bonus for a head that carries a kind bit.</summary>
    private const int KindHeadBonus = 4;

    /// <summary>Union of the vocab row's bits and the bundled lexicon's bits for the surface.</summary>
    public static LexFeature FeaturesOf(Vocab? vocab, string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var lower = surface.Trim().ToLowerInvariant();
        if (lower.Length == 0) return LexFeature.None;
        var features = Lexicon.Lexicon.Bundled.SeedFeaturesOf(lower);
        if (vocab is not null && vocab.TryGetId(lower, out var id)) features |= vocab.Features(id);
        return features;
    }

    /// <summary>True when the surface carries any bit of <paramref name="feature"/>.</summary>
    public static bool Has(Vocab? vocab, string surface, LexFeature feature) =>
        feature != LexFeature.None && (FeaturesOf(vocab, surface) & feature) != 0;

    /// <summary>
    /// Kind bucket of the surface: the vocab row's bucket, else the bundled lexicon's, else the
    /// bucket implied by the surface's kind bits; null when none.
    /// </summary>
    public static string? KindBucket(Vocab? vocab, string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var lower = surface.Trim().ToLowerInvariant();
        if (lower.Length == 0) return null;
        if (vocab is not null && vocab.TryGetId(lower, out var id) && vocab.KindBucket(id) is { Length: > 0 } learned)
            return learned;
        return Lexicon.Lexicon.Bundled.SeedKindBucketOf(lower)
            ?? LexFeatureTag.KindBucket(FeaturesOf(vocab, lower));
    }

    /// <summary>Number of feature bits the two surfaces share.</summary>
    public static int FeatureOverlap(Vocab? vocab, string a, string b) =>
        BitOperations.PopCount((uint)(FeaturesOf(vocab, a) & FeaturesOf(vocab, b)));

    /// <summary>
    /// Soft score for a head word as the kind in a definition: negative for closed-class-like
    /// heads (partitive, temporal, meronym, junk-apposition, filler, meta-taxonomic), a small
    /// bonus for heads with a kind bit, 0 otherwise.
    /// </summary>
    public static int SoftDefinitionalPrior(Vocab? vocab, string head)
    {
        var f = FeaturesOf(vocab, head);
        if ((f & NonKindHeadBits) != 0) return -NonKindHeadPenalty;
        if ((f & KindBits) != 0) return KindHeadBonus;
        return 0;
    }
}
