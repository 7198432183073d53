namespace Brabevex.Engine.Compare;

/// <summary>
/// Read-only kernel capability for grounded compare/contrast. Exposes the per-entity
/// surface-verb projection (surface-verb → entity set) that the rich-op selectional
/// fingerprint and the curated-partition operands are built from — the STRUCTURAL (non-lexical)
/// shared-verb-support and hypernym evidence the compare op overlap-judges on.
///
/// <para><b>Parametric by construction (the linguistic-corpus parity token).</b> An EN reader
/// (<see cref="Reason.Thinking.SubstrateVerbProfileEvidence"/>) and an agglutinative reader
/// (<c>Reason.Thinking.Idx.TurkishSubstrateVerbProfileEvidence</c>) read the language's OWN
/// hub-constituent projections — <c>GrammarTripleIndex.ArticlesWithObject</c> /
/// <c>ArticlesWithPredicate</c> — structural mechanisms that work in any language. The read is
/// KEYED BY SURFACE VERB and the store delivers whatever spelling is corpus-attested: the
/// language map canonicalises to its own present third-person singular (drink→drinks) where the
/// store indexes it, while ancestor aliases the store holds as-is pass through verbatim (die/dies
/// in the EN bio corpus). No EN lemma list and no English morphology in either reader (the Turkish
/// reader's surface verbs arrive root+tense joined by <c>LangConstants.VerbPart</c>), so the
/// provider name (<c>unique-dep-fingerprint</c>) and the language-map-sourced verb keys carry no
/// English into the downstream <see cref="ProfileEvidence.ByVerb"/> copy or the verb-CHARACTER
/// ordering (whose English ⊂ present-tense-absence confound is closed structurally, upstream, in
/// the <c>MeetingStructure.Verbs</c> extraction window — a universal surrounding-word mechanism,
/// both parities' operator-facing figures moved identically). C# invariant #2 sanctions
/// language-asymmetric code behind an abstraction ("in code/data above (not in the substrate)") —
/// this narrow accessor carries no surface morphology at all, so the compare machinery rides the
/// generic path unchanged.
/// </para>
/// </summary>
public interface IVerbProfileEvidence
{
    /// <summary>Surface verb (bare stem as it occurs in surfaces) → category-entity CONCEPT ids
    /// it selects, drawn from those concepts' <em>named</em> members (exact word matches),
    /// post-<see cref="Lexicon.LexFeature.DiscourseFiller"/> filter. The cache is directionally
    /// asymmetric — preposition-introduced prompt concepts resolve from exact named members,
    /// while category-entity concepts also legitimately travel through SpiNNaker neighbor
    /// propagation in the live artefact; merging the neighbor universe names every registered
    /// category instead (over-coarse queries), so compare/contrast uses
    /// <see cref="Reason.Thinking.SubstrateVerbProfileEvidence.AtomMembersOf"/> rather than
    /// widening <see cref="Reason.Thinking.IKindEvidence.MembersOf"/>; the bare per-concept set
    /// stays the Kind<->concept identity bridge (see <see cref="Reason.Thinking.ProfileEvidence.ByAtom"/>).
    /// Empty when no adapter provides the projection (the honest-no
    /// floor — compare/contrast then falls back to the explicit honest-no message).</summary>
    IReadOnlyDictionary<string, HashSet<string>> ByVerb { get; }
}
