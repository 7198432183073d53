using Brabevex.Engine.Reason;

namespace Brabevex.Engine.Substrate;

/// <summary>Three-way verdict at the promotion gate — Promote / Hold / Reject.</summary>
public enum PromotionVerdict
{
    /// <summary>Well-corroborated and well-sourced — eligible for corpus promotion.</summary>
    Promote,
    /// <summary>Plausible but thin — stays in the live algebra without parental standing.</summary>
    Hold,
    /// <summary>Malformed, private, or unsupported — never propagates or joins corpus.</summary>
    Reject,
}

/// <summary>
/// Pure record fields plus computed support for <see cref="PromotionQuality"/> — no I/O or store mutation.
/// </summary>
/// <param name="Support">Distinct source-attestations for the edge (0 when unknown).</param>
/// <param name="SourceClass">Epistemic privacy gate — Public only for corpus promotion.</param>
/// <param name="SourceKind">Provenance spine — reliability ordering.</param>
/// <param name="Level">Generalization direction on the record.</param>
/// <param name="SubjectSurface">Structural subject spelling.</param>
/// <param name="ObjectSurface">Structural object spelling (null when absent).</param>
/// <param name="Relation">Triple relation — gerund-shape heuristic applies to Causes/Enables/Requires only.</param>
/// <param name="Verb">Record verb (secondary slot on <see cref="GrammarTriples.Record"/>).</param>
public readonly record struct PromotionScoreInputs(
    int Support,
    SourceClass SourceClass,
    SourceKind SourceKind,
    GeneralizationLevel Level,
    string SubjectSurface,
    string? ObjectSurface,
    TripleRelation Relation = TripleRelation.IsA,
    string Verb = "be")
{
    /// <summary>Builds inputs from a persisted or fixture triple — support is external (strength store / caller).</summary>
    public static PromotionScoreInputs FromRecord(GrammarTriples.Record record, int support)
    {
        ArgumentNullException.ThrowIfNull(record);
        Source? provenance = record.Provenance;
        // A record without provenance is treated as Public and InferredDerived, so it passes the
        // privacy gate and can be promoted only through support.
        return provenance is null
            ? new PromotionScoreInputs(
                support,
                SourceClass.Public,
                SourceKind.InferredDerived,
                record.Level,
                record.Subj.Surface,
                record.Obj?.Surface,
                record.Relation,
                record.Verb)
            : new PromotionScoreInputs(
                support,
                provenance.Kind.PrivacyClass(),
                provenance.Kind,
                record.Level,
                record.Subj.Surface,
                record.Obj?.Surface,
                record.Relation,
                record.Verb);
    }
}

/// <summary>
/// Structural promotion scorer — surface health (closed-class, receptivity), support thresholds, and
/// provenance rank. Reads only; callers own persistence and prune.
/// </summary>
public static class PromotionQuality
{
    /// <summary>Two sources suffice without a Trusted-grade singleton.</summary>
    public const int MinSupportPromote = 2;

    /// <summary>Reliability floor for a single-source Promote (Trusted = 75).</summary>
    public const byte TrustedReliability = 75;

    /// <summary>
    /// Scores edge inputs. Hard rejects run first, then corroboration-vs-provenance Promote logic,
    /// else Hold. Corpus promotion needs ≥2 sources or a single Trusted-grade source.
    /// </summary>
    public static PromotionVerdict Score(
        in PromotionScoreInputs inputs,
        Vocab.Vocab vocab,
        Language.ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(lang);

        // A null subject is treated as empty and rejected rather than thrown, so malformed
        // fixtures produce a verdict.
        string subject = (inputs.SubjectSurface ?? string.Empty).Trim();
        if (subject.Length == 0)
        {
            return PromotionVerdict.Reject;
        }

        string? objectSurface = inputs.ObjectSurface?.Trim();
        // Self-loops such as "Dog IsA dog" are rejected; the match ignores case, so casing
        // differences do not get past it.
        if (objectSurface is { Length: > 0 }
            && string.Equals(subject, objectSurface, StringComparison.OrdinalIgnoreCase))
        {
            return PromotionVerdict.Reject;
        }

        if (!RecordQuality.SurfaceIsConceptLike(subject, vocab, lang))
        {
            return PromotionVerdict.Reject;
        }

        if (objectSurface is { Length: > 0 })
        {
            if (!RecordQuality.SurfaceIsConceptLike(objectSurface, vocab, lang))
            {
                return PromotionVerdict.Reject;
            }

            // The gerund check runs only for these causal relations, so a gerund object under IsA
            // is still allowed.
            if (inputs.Relation is TripleRelation.Causes or TripleRelation.Enables or TripleRelation.Requires
                && RecordQuality.IsGerundObject(objectSurface, lang))
            {
                return PromotionVerdict.Reject;
            }
        }
        else if (inputs.ObjectSurface is not null && inputs.ObjectSurface.Trim().Length == 0)
        {
            return PromotionVerdict.Reject;
        }

        // The privacy gate and the user-supplied check run after the surface checks but before
        // support, so no amount of corroboration lifts a private or user-supplied edge.
        if (inputs.SourceClass != SourceClass.Public)
        {
            return PromotionVerdict.Reject;
        }

        if (inputs.SourceKind == SourceKind.UserSupplied)
        {
            return PromotionVerdict.Reject;
        }

        byte reliability = inputs.SourceKind.Reliability();
        // Negative support is clamped to zero, so a bad caller count ends in Hold and not in a
        // wrong Promote.
        int support = Math.Max(0, inputs.Support);

        // One source is enough when its kind rates at least 75; for example, reliability 80 with
        // support 1 is Promote, while reliability 60 with support 1 is Hold.
        if (support >= 1 && reliability >= TrustedReliability)
        {
            return PromotionVerdict.Promote;
        }

        // Without a Trusted-grade source, two attestations are needed; for example, support 2
        // gives Promote at any reliability.
        if (support >= MinSupportPromote)
        {
            return PromotionVerdict.Promote;
        }

        return PromotionVerdict.Hold;
    }

    /// <summary>Overload when the caller holds a <see cref="GrammarTriples.Record"/> and external support count.</summary>
    public static PromotionVerdict Score(
        GrammarTriples.Record record,
        int support,
        Vocab.Vocab vocab,
        Language.ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(record);
        var inputs = PromotionScoreInputs.FromRecord(record, support);
        return Score(in inputs, vocab, lang);
    }
}
