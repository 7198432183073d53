namespace Brabevex.Engine.Concepts;

/// <summary>
/// Canonical conceptual store interface. Stable <see cref="ConceptId"/>
/// mapped to <see cref="SurfaceForm"/>s with per-surface register/voyage
/// axes. Singleton <c>Instance</c> paralleling <c>Evidence.Instance</c>.
///
/// Tier-1 implementations (preferred):
///   <c>ConceptMapDb</c> — lightning.db at <c>Data/db/concepts.db</c>.
///
/// Tier-3 fallback implementations (LOCKED IN — never remove):
///   <c>LegacyRecords.LegacyConceptMap</c> — extracted from
///   <c>LabeledConceptPredictor.cs</c> (the int-keyed Concept structure
///   that has been in production since the parametric-walk refactor).
///   <c>ExternalCommonArrays.ExternalCommonConceptMap</c> — enriches a
///   wrapped concept map's forms with HumanEval's 10,000 common English
///   words (<c>EnglishCommonNouns</c>/<c>AllowedVowels</c>/<c>ImportantLetters</c>),
///   which the recipe miner then uses as phrase candidates on prompts not covered by
///   NL-phrase conjunction (ACTION 023 amendment).
///
/// The int Concept numbering in Tier-3 is a TRANSITIONAL alias to a string
/// ConceptId namespace (<c>"leg:" + intId</c>). The codebase currently uses
/// int Concepts as the concept-identity bridge across the code, BRABEVEX, and language
/// substrates; promoting to canonical string-form ConceptIds (Tier-1) is a
/// pending migration that touches the cross-substrate identity model.
/// Sub-agents working on adapter wrapping should treat the int Concept
/// as the canonical concept identifier and route lookups through
/// <see cref="IConceptMap.TryResolve"/>, which returns the string ConceptId;
/// the adapter wrapping the int<->string mapping internally.
///
/// Once the migration pass is complete (code, BRABEVEX, and language substrates all use
/// canonical, either the int Concept becomes the ConceptId via a cheaper alias,
/// or the engine moves to string ConceptIds end-to-end. The interface
/// surface anticipates both paths: TryResolve returns the canonical id;
/// SurfacesOf / PreferredKey let downstream code remain agnostic to the
/// numbering scheme.
/// </summary>
public interface IConceptMap
{
    /// <summary>
    /// Resolve a (surface, language) to its canonical ConceptId.
    /// Mirrors the LabeledConceptPredictor.TryGetConcept surface.
    /// </summary>
    bool TryResolve(string surface, string lang, out ConceptId id);

    /// <summary>
    /// Read the full entry for a resolved id. False if id is unknown
    /// (caller passed a ConceptId scraped from text we cannot resolve).
    /// </summary>
    bool TryGet(ConceptId id, out ConceptEntry entry);

    /// <summary>
    /// All surface forms registered under concept id (across all
    /// languages). Empty enumerator if id is unknown. Used for grounding-
    /// debug and downstream reverse-lookups (free-energy of structure over
    /// concept forms, per the cross-attention theorem).
    /// </summary>
    System.Collections.Generic.IReadOnlyList<SurfaceForm> SurfacesOf(ConceptId id);

    /// <summary>
    /// The preferred surface AT pretraining time for concept id.
    /// Stable across inference passes; this is the anchor. The "actual
    /// pretraining sentence" framing — once we ratchet the trust
    /// column (see docs/design archive) up past the threshold, this
    /// surface is the canonical fallback.
    /// </summary>
    string PreferredKey(ConceptId id);
}
