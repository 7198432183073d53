namespace Brabevex.Engine.Tracing;

/// <summary>
/// Classification for a <see cref="TraceEntry"/>. Mirrors the engine's four tiers:
/// Stream (S), Hop (T), Beam (B), Phrase (P). Tooling and forensics use this label
/// to filter and group; the runtime does not switch on it.
/// </summary>
public enum TraceKind : byte
{
    /// <summary>Stream-tier entry — ASK / reply envelope (user-facing).</summary>
    Compose   = 0,

    /// <summary>Trimodal substrate read (T-tier) — direction, pickup, anchor, frontier, grid.</summary>
    Substrate = 1,

    /// <summary>Beam relay (B-tier) — stage, segment, lane.</summary>
    Beam      = 2,

    /// <summary>VerifyFlow entry — sentence acceptance / declarer-grounding gate (W22.12.0p). Used to test-pin and diagnose pipeline routing; not a hot-path concern.</summary>
    Verify    = 3,

    /// <summary>Repair heat-step (W22.12.0p.1) — open → no-project → grammar → result. The chain shows what the FlowState pipeline produced and which step gated the answer.</summary>
    Repair    = 4,

    /// <summary>Research flow (W22.12.0w.5.2.c) — gap declared, per-subject lookup, ladder verdict, knowledge persisted, post-resume repair result. Closes the W22.12.0w.5.2.b observability gap so a `tools/forensics/trace-query.cjs research-` query against a ledger that contains a FlowSuspended/FlowResumed pair shows the live projection arc in-line (not just the pre-projection Brainstorm Note and the post-closure engine Note).</summary>
    Research  = 5,

    /// <summary>Text ingestion request — user text captured into provenance-attributed anchors and optional RAG chunks without claiming semantic learning.</summary>
    Ingest    = 6,

    /// <summary>Inquiry quotient-base Hugin ASK (supersedes Decompose) — cognitive decomposition of the user's natural-language prompt at the flow's entry. The 18-field structure records what the user actually asked, lowered through the four canonical patterns + a 4-priority inline Resistance ladder + typed Unknowns. W22.12.0z R1 replaces the ad-hoc "Engine recognized N struct units" extraction with the inquiry structure as the canonical decomposition primitive.</summary>
    Decompose  = 7,

    /// <summary>Structural comparison (W22.12.0z.4.5) — two-sided prompt-substrate diff with zero lexical comparison. Routes the user's pair of noun spans through the engine's centroid + Category + Hugin index machinery; the engine COGNIZES its own structural reasons for affinity and difference. Mechanical by construction per `feedback_k3_substrate_substitution_floor.md`.</summary>
    Compare   = 8,

    /// <summary>Compose flow (W22.12.0v) — synthesizing a sentence envelope: noun render → predicate-set enumeration → open-state emission. Distinct from <see cref="Brainstorm"/> (which is sense-pair enumeration) and <see cref="Verify"/> (which gates whether a sentence is acceptable). Required by ECS-D7 selective firing so renderer-only DEBUG_* env vars can stay process-level <see cref="TraceLevel.Debug"/> without rendering the full arc on every turn.</summary>
    Synthesize = 9,

    /// <summary>Host-authored semantic note — the companion Windows scratchpad is substrate state exposed through trace, not a local-control side channel.</summary>
    Note       = 10,

    /// <summary>Disambiguation / sense brainstorming (W22.12.0v) — pair-level sense enumeration with centroid-proximity ranking. Distinct from <see cref="Compare"/> (which compares two selected nouns) and from <see cref="Synthesize"/> (which composes a sentence envelope around selected nouns). Brainstorm answers "what senses does this word have and which one fits this context" before composition commits to a choice. Example: <c>"bank"</c> ranks institutional bank vs geographic bank vs verb bank based on neighbor-token centroid proximity over their accretive Tolstoy cones. Required by ECS-D7 selective firing so the disambiguation arc can be inspected independently of the post-disambiguation Compose arc.</summary>
    Brainstorm = 11,

    /// <summary>Inference consultation (Cue.Oracle) — read-only question of the Cycle 4 WGN: relational neighbors/paths,
    /// causal edges, manifold Neverland wells, swarm witness, and optional Scribe bijection. Distinct from <see cref="Compose"/>.</summary>
    Inference  = 12,

    /// <summary>Host-moderated intake — Gate 3 synchronous admission (size, rate, lociIds, pre-hash) before Triad spawn.</summary>
    Intake     = 13,

    /// <summary>Further stage labels the reasoning stages record.</summary>
    Agency = 14,
    AnswerSynthesized = 15,
    CapabilityGap = 16,
    Decision = 17,
    Error = 18,
    EvalPartition = 19,
    Gap = 20,
    Hit = 21,
    Inform = 22,
    Narration = 23,
    Orchestration = 24,
    ParagraphSentenceDecision = 25,
    Pipeline = 26,
    Plan = 27,
    PlanStep = 28,
    QaBankMatch = 29,
    QaFactsGathered = 30,
    QaFrameResolved = 31,
    ReasoningOutcome = 32,
    Refusal = 33,
    RegionWalk = 34,
    Retry = 35,
    Selection = 36,
    SenseRepair = 37,
    ServingDecision = 38,
    StageRan = 39,
    StateMutation = 40,
    Step = 41,
    Stop = 42,
    Strategy = 43,
    TemplateFallback = 44,
    Think = 45,
    Trace = 46,
    Wall = 47,
    Write = 48,
    GapStage = 49,
    GapIngest = 50,
}
