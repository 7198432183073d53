namespace Brabevex.Engine.Decode;

/// <summary>
/// Load-bearing constants for beam search + scoring. Preserved verbatim from
/// the prior inline code and pinned by <c>BeamSearchTests</c>. Tuning here is
/// a behavioural change — coordinate with the corpus owner before modifying.
/// </summary>
internal static class BeamConstants
{
    /// <summary>
    /// Hard cap on tokens in one beam, summed across every sentence in the paragraph it produces.
    /// </summary>
    public const int MaxTokensPerBeam = 60;
    /// <summary>
    /// Flat penalty per repeated token, applied only inside the RepWindow lookback.
    /// </summary>
    public const float RepPenalty = 5.0f;
    /// <summary>
    /// Lookback window for the per-step repetition penalty. Only tokens within the
    /// last <c>RepWindow</c> steps of this beam — the current sentence plus the
    /// couple preceding it — are penalised. Tokens emitted further back were
    /// paragraph sentences whose recency had already decayed away, so penalising
    /// them was pure distortion: a sentence echoing a word a few sentences earlier
    /// got the same flat <c>-RepPenalty</c> + redundancy treatment as one that
    /// restated itself moments ago, handing interior sentences a free win purely on
    /// length. Bounding the penalty to the current sentence removes that artifact
    /// while keeping every mechanism it rides on intact (they are all already
    /// span-gated, so they fire only within a real reference-resolution span).
    /// </summary>
    public const int RepWindow = 8;

    // Cycle-kill: any sentence body that contains the trigram ABBA's reverse BAAB is rejected. Production uses count threshold N=1
    // (single reverse occurrence triggers the kill); empirically validated at N=1 because the synth pipeline emits
    // deterministic cycles per prompt and N=2 would never fire on this substrate. The threshold is named so future
    // tuning has a single mutation point and tests can assert the load-bearing literal.
    public const uint CycleKillTrigramMinOccurrences = 1;
    /// <summary>
    /// Small per-token length penalty; raising it favours shorter beams against the bonuses below.
    /// </summary>
    public const float LenPenalty = 0.02f;
    // Close bonus: sentences with fewer than MinCloseTokens tokens get no close bonus, so it
    // applies meaningfully only to the final sentence.
    public const float CloseBonusMax = 8.0f;
    /// <summary>
    /// With a 20-token floor, only a sentence of at least 20 tokens earns up to CloseBonusMax,
    /// which in practice means the closing sentence.
    /// </summary>
    public const int MinCloseTokens = 20;
    // Variable-length synth (project_synth_variable_length): lower floor on
    // sentence length to prevent 1-2-token spurts. Applied mid-walk — once a
    // sentence has emitted at least this many tokens, free termination is blocked until
    // the floor is reached. Without it, beams "ended" sentences after only
    // their marker seed and a single echo token, which read as ragged spurts.
    public const int MinTokensPerSentence = 3;
    // Lead-in connector bonus. First sentence of every subject paragraph
    // opens with one of `Usually,`/`Most`/`Often,`/`Typically,`/`A`/`The`/`Many` (per
    // Generate emitting LeadInConnectorMarkers for the first
    // sentence). This additive bonus fires once per beam when the step-0 token IS one of
    // these specific markers, blocking the prior runaway "then then then" pattern at step 0
    // (where the +1 sentence weight otherwise overpowered R8 sentence boundaries).
    public const float LeadBonus = 10.0f;
    // Relation-structural bonus: when beam commits to a relation with
    // known predicate (Blocks, Contains, Hides, Modulates, etc.), step 0 must be a
    // marker for that predicate. +6.0 floor — strong enough to OUTWEIGH the
    // post-monotonic-fix ranking signal (which removed the structural +25.5 advantage routed through the
    // relation-anchored emit allow-list).
    //
    // Per-step bonus/penalty: keep candidate token predicates associated with the
    // beam's committed relation rather than global recency. The
    // relation's marker IS anchored at step 0 via LeadBonus; this rule keeps
    // its predicate alive across the relation's full span while the synth
    // chains further relations.
    //
    // Sequence:
    //   - First-match: when a beam commits to its first relation, record
    //     relation index + marker depth.
    //   - Reset on relation transition: when CurrentRelationArgCount
    //     increments and the new relation has its own predicate, update
    //     relationIndex and reset depth=0. Stale predicates from PREVIOUS
    //     relations stop carrying — the previous-sentence-only
    //     ImmediatelyPreviousEmission slot is what carries cross-sentence
    //     coherence.
    //   - Last-match: each step, if a surviving token's incoming predicate
    //     equals the carrying relation's marker, set (relIdx,
    //     depth=markerHadDepth+1). Enables chained-anchor extension —
    //     e.g. "Hides" at step 0, then "Kind" at step 1 (Generalizes),
    //     then "Provides" at step 2 (association), etc. — with each new
    //     marker becoming the new anchor for its OWN outgoing predicates.
    public const float RelationBonus = 6.0f;
    /// <summary>
    /// Step window over which a committed relation's predicate keeps being rewarded before recency
    /// lapses.
    /// </summary>
    public const int RelationRecencyWindow = 12;
    /// <summary>
    /// Maximum chained-anchor depth a predicate match may extend from the relation's step-0 marker.
    /// </summary>
    public const uint RelationProximityDepth = 3;
    /// <summary>
    /// Extra lead-in bonus, smaller than LeadBonus, so vocabulary matches never outrank an exact
    /// lead marker.
    /// </summary>
    public const float LeadVocabBonus = 3.0f;
}
