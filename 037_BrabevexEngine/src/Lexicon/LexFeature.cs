namespace Brabevex.Engine.Lexicon;

/// <summary>
/// Orthogonal feature axes attached to lexical words. A word can carry both
/// a lexicon-membership axis (KindPerson / KindPlace / KindThing) AND a
/// polarity axis (price-SUBTRACTIVE) AND an operator-class axis
/// (aggregator-quantifier) AND a degree axis (Degree.Comparative). Multi-axis
/// words (e.g. "cheapest" carrying both price-subtractive and superlative-of-
/// polarity) compose via separate ParseTripleVocab records: distinct
/// PartnerCWord keys per axis.
///
/// Per t.mtp.brace-enforced-at-emit and the class-table data-driven theorem
/// (cognition.grammar-tables-land-as-data-not-hardcoded-logic), this enum is
/// the typed shape for what the LexWords emitter / per-corpus LEX_WORDS
/// overrides write into the open/closed-class lexicon words records.
/// Word-level features live on
/// <see cref="LexFeatureTable"/> (LexicalWord records); POS / clitic markers
/// live on tables/dictionary-derived data.
/// </summary>
[Flags]
public enum LexFeature : uint
{
    /// <summary>
    /// Flag bits combine with bitwise OR, and only bits zero through 28 are assigned so far, so a
    /// new axis should take the next free bit.
    /// </summary>
    None = 0,

    /// <summary>Noun whose triples' subject side should be PersonKind.</summary>
    KindPerson = 1u << 0,

    /// <summary>Noun whose triples' subject side should be PlaceKind.</summary>
    KindPlace = 1u << 1,

    /// <summary>Noun whose triples should be ThingKind.</summary>
    KindThing = 1u << 2,

    /// <summary>Noun whose triples should be IdeaKind.</summary>
    KindIdea = 1u << 3,

    /// <summary>Noun whose triples should be EventKind.</summary>
    KindEvent = 1u << 4,

    /// <summary>
    /// Discourse filler word that the parser should strip rather than mint
    /// an entity for ("and", "but", sentence-leading discourse markers).
    /// </summary>
    DiscourseFiller = 1u << 5,

    /// <summary>
    /// Noun-like anchor that starts a local actor/answer frame
    /// (morally Kind: math Concept, social Person).
    /// </summary>
    AgentRole = 1u << 6,

    /// <summary>"afternoon", "evening" — KindTemporalNoun: Noun ISA Temporal.</summary>
    TemporalNoun = 1u << 7,

    /// <summary>"afterwards|previously|subsequently" — TemporalSequenceHead:
    /// Clitic TemporalAfter.</summary>
    TemporalHead = 1u << 8,

    /// <summary>"some|most|both|every|all" — PartitiveNominalOf.</summary>
    PartitiveNoun = 1u << 9,

    /// <summary>"side|top|front" — PartWholeBinding when followed by OF.</summary>
    MeronymHead = 1u << 10,

    /// <summary>"declension",
    /// "grammar", "linguistics" — terms that denote the metalanguage itself
    /// rather than a particular tool/object. Parser binds these as
    /// metalanguage:Interrogative subjects so the dispatcher's IsMetaLanguageTerm
    /// short-circuits to "we're discussing language" without Tier-3
    /// entity-resolution — breaking the recursion where the operator's prompt
    /// loses its meta-content via Strategy 2 corpusreference:Task substitution.
    /// Companion to "ineluctable alternative" (q1.shaped-jesting).) 
    /// </summary>
    MetaTaxonomic = 1u << 11,

    /// <summary>"filler" for <see cref="KindPerson"/>: Word ∈
    /// JunkKindApposition, suppressing the Apposition(<see cref="KindPerson"/>)
    /// relation emit. Set on closed-class-like content lemmas ("my",
    /// "our", "the", "at", "on", "to", "for", "with", "from", "by",
    /// "in", "of", "and"). Covers Honorific + minted junk (Mr, Mrs,
    /// Ms, Dr, Prof, ...) + preposition / article / possessive /
    /// conjunction junk that left-context apposition mis-binds onto
    /// the following modifier.</summary>
    JunkKindApposition = 1u << 12,

    /// <summary>Overlays GrammarVerb.SensoryVerb — Cause/Because/Lead relations.</summary>
    CausalVerb = 1u << 13,

    /// <summary>Overlays POS.Preposition — OccupiesLocation relation.</summary>
    StaticLocationPrep = 1u << 14,

    /// <summary>Overlays Lexicon.Sensory.Percept — YouPerceive relation.
    /// Restricted emit policy: BareYou / NominalsOnly subject only.</summary>
    PerceptionControlVerb = 1u << 15,

    /// <summary>Overlays Lexicon.Measure.Money SI base — MeasureDimension.Money.
    /// Stacks with <see cref="DimSubtractive"/> (negative-amount nouns
    /// like "debt" / "overdraft" carry both MeasureMoney + DimSubtractive).</summary>
    MeasureMoney = 1u << 16,

    /// <summary>Overlays Lexicon.Measure.Length SI base — MeasureDimension.Length.</summary>
    MeasureLength = 1u << 17,

    /// <summary>Overlays Lexicon.Measure.TimeRate SI base — MeasureDimension.TimeRate.</summary>
    MeasureRate = 1u << 18,

    /// <summary>Overlays Lexicon.Measure.Weight SI base — MeasureDimension.Weight.</summary>
    MeasureWeight = 1u << 19,

    /// <summary>Overlays Lexicon.Measure.Volume SI base — MeasureDimension.Volume.</summary>
    MeasureVolume = 1u << 20,

    /// <summary>Overlays Lexicon.Measure.Scale SI base — MeasureDimension.Default.
    /// Restricted emit policy:
    /// DenseNPOrPrepObject only.</summary>
    MeasureScale = 1u << 21,

    /// <summary>Cardinal-aggregator quantifiers that slot inside a Couples
    /// cardinal set as the "list rest" marker. Seeds: "others", "remaining",
    /// "rest", "other". The emit policy (Substrate's LexFeatureFacts) restricts
    /// these relations to tokens carrying this preprocessor-tagged bit:
    /// <list type="bullet">
    /// <item>EqualsWord: emits <c>AggregatorToAggregator</c> only.</item>
    /// <item>SubtractiveOfStructured: emits <c>Aggregator</c> object only.</item>
    /// </list>
    /// The actual ISA(this-bit, AggregatorClass) .param
    /// axioms have been landed; this set only drives the emit gating.</summary>
    AggregatorQuantifier = 1u << 22,

    /// <summary>Subtractive-arithmetic markers (POS.SubtractiveMarker): seeds
    /// "take" + away per msg ccd7929e corpus-witness: "Jen gives 5 ... take 30% away". Emit driven by ColumnEmitter.EmitTws (LexWord-marker-driven):
    /// Verb with this feature AND a numeric arg binds Subject as the
    /// subtraction minuend and emits Couples(Subject, num, MeasureDimension.Count).</summary>
    SubtractiveMarker = 1u << 23,

    /// <summary>"each", "every" — numeric distributive
    /// denoting an unknown per-group count. tokenize+compare showed BOTH
    /// dense-NP and spaCy-NP readings FAIL integer-GCD compare-verify;
    /// the per-instance divisor is genuinely unspecified (gate reads
    /// irreducible). Emit policy: suppress DistributiveOf when this is
    /// the adjacent surface. Producer (ConceptGraph.ColumnEmitter)
    /// gated by the preprocessor-tagged bit: the suppress restricts to tokens carrying this early-tagged
    /// bit rather than adhoc adjacency-check.</summary>
    AdditiveMarker = 1u << 24,

    /// <summary>"getting ready" — situational-aspect phrase from the
    /// closed seed list. Stand-alone gerund "getting" alone is NOT a phrase
    /// (headless translation depends on calling script_start on
    /// "running" — and "running" STRUCTURES like a common-sense gerund,
    /// which would reroute, not fall through). Phrase requires the full
    /// gerund + past-participle ("getting ready") or bare-adjective
    /// ("preheated") shape, which the parser cannot accidentally produce
    /// from arbitrary input. Producer:
    /// SituationalAspectPreprocessor.TryMergeSituational; downstream
    /// Translator + NeverBareEmitter read this axis per the
    /// no-lexicon trap (no separate TargetLabel string phrase record
    /// list). Allowlist is fixed-closed; additions need fresh cross-corpus
    /// evidence ruling out the falls-through trap on incidental modifier
    /// use.</summary>
    SituationalPhase = 1u << 25,

    /// <summary>Work-bearer noun. EmitColumn Pass 12
    /// (generic HasObject narrow gate) consults this SSOT lexical flag to
    /// fire Couples(Subject, Word, ThingKind) at the work-bearer's
    /// NominalPredicate event. Subject-binding contract: the EventParticipant
    /// is locked to the inside-of NominalPredicate event's Subject ∈ PersonKind —
    /// Carol's book → Carol, not the verb's agent.
    /// Replaces the prior narrow-gate co-occurrence list with the data-as-records
    /// SSOT.</summary>
    WorkKind = 1u << 26,

    /// <summary>Collection noun — varied denoted-type
    /// (most installed via <c>SeedMinded.InstallCollectionNouns</c>).
    /// Consumed by EmitColumn Pass 12 generic-HasObject co-occurrence gate
    /// to guard the Hierarchical(ThingKind, X, ThingKind) emission: when
    /// a tokenizer/lemmatizer mis-collapses collection lemma → class lemma
    /// (e.g. "library" → "class"), the emit fires Hierarchical(ThingKind,
    /// "class", ThingKind) per PartitiveNoun's TOP-without-sibling rule
    /// (q1 trace, docs/diary/handover/trace-hub-gate-2026-05-07.md).
    /// The presence of THIS feature on the otherwise-Partitive lemma is the
    /// disambiguation: emit-time gating, NOT a new lexical clitic.</summary>
    CollectionNoun = 1u << 27,


    // ── Closed-class demonstrative-device binding. 

    /// <summary>caret demonstrative-device noun ("caret", "gesture",
    /// "Dartboard", "Dartboards"). Binder's
    /// <c>TryEmitDemonstrativeDeviceBindings</c> (cognition.grammar.binder-interpolated-slot-bindings theorem)
    /// emits <c>Lexicon.Lang.KindOfDemonstrative</c> at pretraining-path grammar
    /// for content-side demonstrative-anaphor pairs whose this-bit shares the
    /// same N as the dictionary-instantiated demonstrative adjective
    /// (rules/lang/english/demonstratives.rule.lisp MI bundles, individually
    /// rewritable per axiomatic.md catalog-as-schema).
    /// Stacks with <see cref="KindThing"/> on the same word record (a "caret" is
    /// BOTH a device AND a thing in the sense that "caret THIS" anaphors to
    /// the typographic-caret concept-id the journey-handler exposes).
    /// MineTypedIndexFrame ExamineDemonstrativeBinding consumer's gating:
    /// noun carries this bit + had MI Demonstrative bundle materialized at
    /// asserted-composition.md compile-time → unexplained fact
    /// ILanguage Decompose triple form at the compose boundary.</summary>
    KindDevice = 1u << 28,
}
