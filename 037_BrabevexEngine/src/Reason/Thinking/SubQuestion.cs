using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Thinking;

// ---------------------------------------------------------------------------
// SubQuestion — think()'s internal answer node
// ---------------------------------------------------------------------------
//
// Lives ONLY inside the thinking subsystem. Stage 4 never sees these
// directly in the reason path; the QaBranch collapses the ThinkingPlan
// into a canned answer which Stage 4 reads as plain text.
//
// The distinction between ParsedQuestion and SubQuestion:
//
//   ParsedQuestion  — the user's shape, kept verbatim for diagnostics
//   SubQuestion     — think()'s internal decomposition: a narrowed
//                     prompt + the atoms to check + a rationale
//
// SubQuestion is NOT the same as the user's question in the general
// case. Comparative decomposition emits one SubQuestion per subject
// so that checking "is every embedding contextual?" is three distinct
// sub-queries, one per subject class.

public sealed record SubQuestion(
    string Prompt,
    IReadOnlyList<string> Subjects,
    IReadOnlyList<string> Qualifier,
    string Rationale,
    PlanStepKind Kind = PlanStepKind.Compose,
    ComputeSpec? Compute = null
);
