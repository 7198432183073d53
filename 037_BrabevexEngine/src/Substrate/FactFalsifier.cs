using Brabevex.Engine.Language;

namespace Brabevex.Engine.Substrate;

/// Spec §V1'.3. The exception side of a fact's existing instruction/exception structure: what
/// NORMAL does not hold. Three forms only, per spec §V1'.3's closed list — no open-ended
/// exception engine; a fact whose structure carries no mechanically checkable exception simply
/// gets FalsifierKind.None.
public readonly record struct Falsifier(FalsifierKind Kind, string Pattern)
{
    /// <summary>
    /// An empty pattern goes with Kind None; consumers should test Kind rather than the pattern.
    /// </summary>
    public static Falsifier None => new(FalsifierKind.None, string.Empty);
}

/// Spec §V1'.3's three falsifier forms, constructed from an ingested fact's own structured
/// (SubjectSurface, Relation, ObjectSurface, VerbCue) — computed once at ingestion (§V1'.7(4))
/// and persisted as the `falsifier` field of the same .nt line FactClassifier feeds, never
/// re-derived afterward.
public static class FactFalsifier
{
    /// Computes a fact's falsifier from its own structure alone — deterministic, same
    /// (subject, relation, object, verb cue) always yielding the same Falsifier (§V1'.9). The
    /// relation's verb cue is passed separately because a did-claim's relation does not itself
    /// carry which verb is being reinterpreted (a possession claim's verb cue lives on the
    /// triple's own VerbCue plain-data field, exactly as GrammarTripleStore already persists it).
    public static Falsifier StructuralOf(ILanguage language, string subjectSurface, TripleRelation relation, string? objectSurface, string verbCue)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentException.ThrowIfNullOrEmpty(subjectSurface);

        // Is-a and not-is-a falsify each other, but only with a non-empty object; without one they
        // fall through to the functional-predicate test.
        switch (relation)
        {
            // Spec §V1'.3's negation-as-falsifier — falsifier pattern is the CONTRARY relation
            // (spec §V1'.8's negatable IS-A pair), not an arbitrary "not" prefix (§0f).
            case TripleRelation.IsA when objectSurface is { Length: > 0 }:
                return new Falsifier(FalsifierKind.ContraryEdge,
                    Brabevex.Engine.Substrate.GrammarTriples.FactEdgeKey.Of(language, subjectSurface, TripleRelation.NotIsA, objectSurface));
            case TripleRelation.NotIsA when objectSurface is { Length: > 0 }:
                return new Falsifier(FalsifierKind.ContraryEdge,
                    Brabevex.Engine.Substrate.GrammarTriples.FactEdgeKey.Of(language, subjectSurface, TripleRelation.IsA, objectSurface));
        }

        // Spec §V1'.3's functional-predicate-family falsifier.
        if (language.IsFunctionalPredicate(relation, verbCue))
        {
            // The pattern ends in "|" with no object, so any stored value in the same
            // subject+relation slot can be matched as a competitor. The subject is lowercased so
            // the prefix does not depend on casing.
            return new Falsifier(FalsifierKind.CompetingSlotValue,
                subjectSurface.ToLowerInvariant() + "|" + relation.ToString() + "|");
        }

        return Falsifier.None;
    }
}
