namespace Brabevex.Engine.Reason.QaFrames;


/// <summary>
/// AnswerComposerForm — the four sentence-shapes the slot-movement grammar
/// can activate. Picked from the active slot by <see cref="AnswerSlotGrammar"/>.
/// Compose dispatches by form in <c>MarkovRealize</c>; the SlotAnswerComposer
/// module that previously carried form-selection logic was retired
/// alongside the retirement of the cue-extraction layer (handover
/// handover-schema-induction-rewire-2026-05-16).
/// </summary>
public enum AnswerComposerForm : byte
{
    /// <summary>
    /// Values are byte-backed and fixed, and each form's voicing sits in the trailing comment on
    /// its line.
    /// </summary>
    Lead = 0,        // content realized as-is
    Support = 1,     // "It is support for x."
    Caveat = 2,      // "Also, x." / "But only under conditions x."
    HowKnown = 3,    // "It works because x."
    ListItem = 4     // "One answer is x."
}
