namespace Brabevex.Engine.Reason;

using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using ComposedParagraphSynth = Compose.Paragraph.ComposeSubstrate;
using ParagraphResult = Compose.Paragraph.SubjectParagraph;

/// <summary>
/// Why the OODA-Act drain stopped — the drain that moves the accumulated
/// <c>pending</c> atom budget into the live store L by dispatching concept-atoms
/// onto their AKCrystal emitters and ingesting the returned rich-clause Article stream.
/// </summary>
public enum GatherStopReason
{
    /// <summary>Natural drain completion — pending empty or
    /// iteration cap hit on a small frontier.</summary>
    Completed = 0,

    /// <summary>Dispatch-iteration cap fired with a substantial frontier
    /// still queued; the outer loop HypothesizeAsync → GatherAndIngest
    /// pass should pick up the remainder on its next pass rather than
    /// letting this drain exceed the per-pass budget.</summary>
    BudgetExhausted = 1,

    /// <summary>Cross-emitter drain answerability predicate landed:
    /// AnswerableCount + AnswerableCar both ≥ 1. Further atom dispatch
    /// is a wall-clock cost without a signal-quality gain — the
    /// substrate has bound the question's load-bearing verbs to its
    /// topical subject. Populated by SubstrateSubjectQueryEmitter at
    /// the post-ingest count probe site.</summary>
    AnswerableFactLanded = 2,
}
