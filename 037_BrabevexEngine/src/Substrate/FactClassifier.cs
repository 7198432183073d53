namespace Brabevex.Engine.Substrate;

/// Spec §V1'.2b. Mechanical assignment of a fact to a decay class at ingestion. No model, no
/// judgment call: origin plus the verb class are enough to decide, and (origin, triple) is a
/// deterministic function of its input (§V1'.9).
///
/// The one assignment that is not static is curated vs. EntityStructural for a triple ingested
/// under Source.Curated: that split is by the triple's RELATION, and Source is origin only
/// (§0d), so it cannot live in the relation taxonomy. That single place calls this function.
public static class FactClassifier
{
    /// Spec §V1'.2b block diagram. `subjectClass` is the grammar's own word class for the
    /// statement's subject (Brabevex.Engine.Tokens.OpClass) — it is what tells a proper-noun
    /// entity statement ("Nargothrond was a fortress") apart from a common-noun kind
    /// classification ("a fortress is a stronghold") without a separate vocabulary of names.
    public static FactClass Classify(SourceKind origin, TripleRelation relation, Brabevex.Engine.Tokens.OpClass subjectClass, string verbLemma, Brabevex.Engine.Language.ILanguage language)
    {
        System.ArgumentNullException.ThrowIfNull(verbLemma);
        System.ArgumentNullException.ThrowIfNull(language);

        // (1) curated seeding is never decayed and never low-grade, by origin alone.
        if (origin == SourceKind.Curated)
        {
            return FactClass.Curated;
        }

        // (2) a did-claim about a cause/mechanism verb is a general-knowledge finding.
        if (relation == TripleRelation.Did && language.IsCausalVerb(verbLemma))
        {
            // Causal is tested before is-a, but the two are disjoint because each requires a
            // different relation.
            return FactClass.Causal;
        }

        // (3) an is-a claim: a kind classification, or an entity statement — split by
        //     whether the subject is itself a proper noun.
        if (relation == TripleRelation.IsA)
        {
            // Only a ProperNoun subject gives EntityStructural; every other word class, including
            // an untagged one, falls to KindStructural and the longer core half-life.
            return subjectClass == Brabevex.Engine.Tokens.OpClass.ProperNoun
                ? FactClass.EntityStructural
                : FactClass.KindStructural;
        }

        // (4) anything else — a generic did-claim about an action, a possession, a wanted thing.
        return FactClass.Episodic;
    }

    /// Whether a class belongs to the CoreStore: KindStructural and Causal, the two classes
    /// that share the core half-life.
    public static bool IsCore(FactClass c) => c is FactClass.KindStructural or FactClass.Causal;
}
