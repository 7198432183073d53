namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Move slots fixed by the doctrine
/// (project_answer_slot_grammar). Each slot has a voicing in
/// <see cref="AnswerSlotGrammar"/>: lead→declarative, support→"It is X",
/// caveats→"X and/but Y also hold", plan_step→ordest marker,
/// list_item→"One X is Y."
///
/// Retired kinds: the former intent families for caveat or hedge lines in mixed
/// answers are no longer routed into generation. Those lines now resolve to
/// <see cref="AnswerSlotKind.HowKnown"/> (topic-neutral method/filter/caveat-method
/// content) or <see cref="AnswerSlotKind.NextMove"/> (topic-neutral law-source
/// and falsifier next-step content).
/// </summary>
public enum AnswerSlotKind
{
    /// <summary>
    /// Numbering matches AFrameMoveKind; keep the two in step when adding a slot.
    /// </summary>
    LeadAnswer = 0,
    Support = 1,
    Caveats = 2,
    PlanStep = 3,
    ListItem = 4,
    /// <summary>
    /// Clarify fills the slot with a clarifying question rather than an answer.
    /// </summary>
    Clarify = 5,
    HowKnown = 6,
    SubQuestion = 7,
    NextMove = 8,
}
