namespace Brabevex.Engine.Substrate;

/// <summary>
/// One conflicting-fact reconciliation event derived from JEPA
/// prediction. JEPA can disagree with the lexical consensus —
/// learned evidence vs. surface-form counts. When the disagreement
/// is surfaced (a fact we already held loses to one we just
/// learned, or vice versa), the result is captured here so the
/// model can later inspect what changed and why.
/// </summary>
/// <param name="Subj">The (subj, verb) key under dispute.</param>
/// <param name="Verb">The verb key under dispute.</param>
/// <param name="OldObj">The object of the prior holder, when there was one.</param>
/// <param name="NewObj">The competing object, when known.</param>
/// <param name="OldSource">Where the prior object was learned.</param>
/// <param name="NewSource">Where the competing object was learned, when known.</param>
/// <param name="Winner">Which side won the reconcile.</param>
/// <param name="Reasoning">Free-form justification string stamped at append time.</param>
/// <param name="At">Unix-seconds timestamp of the event.</param>
public sealed record MindChange(
    string Subj,
    string Verb,
    string? OldObj,
    string? NewObj,
    Source? OldSource,
    Source? NewSource,
    Winner Winner,
    string Reasoning,
    ulong At);
