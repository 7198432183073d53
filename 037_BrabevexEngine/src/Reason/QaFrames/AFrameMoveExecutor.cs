/*
 * Turns a frame's skeleton of slot kinds into an ordered list of moves, then fills those moves
 * from grounded text units to build a draft. ExpandMoves sizes the plan-step and list-item
 * fan-out. Execute walks the moves while one cursor hands out flattened units in move order, and
 * JoinExecution lays the collected pieces out in a fixed section order. TryRealize is the entry
 * point: skeletons with control or step slots go through this walk, and all others go to
 * AFrameAssembler.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Walks <see cref="AFrameType.Skeleton"/> and produces move-aligned execution output —
/// the 012 move walk, distinct from 007 <see cref="AFrameAssembler"/> which lays prose units into
/// contiguous layout slots.
/// </summary>
public static class AFrameMoveExecutor
{
    /// <summary>
    /// Emits one move per skeleton entry, except that a PlanStep or ListItem kind appearing exactly
    /// once fans out into several moves. Slot numbers rise across all moves, while step numbers
    /// count only PlanStep and ListItem moves on one shared counter. Example: [LeadAnswer,
    /// PlanStep, Caveats] with planStepCount 3 gives LeadAnswer at slot 0, PlanStep at slots 1–3
    /// with steps 1–3, and Caveats at slot 4 with step 0.
    /// </summary>
    public static IReadOnlyList<AFrameMove> ExpandMoves(AFrameType frame, int planStepCount = 0)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var moves = new List<AFrameMove>();
        int substantive = 0;
        int slot = 0;

        foreach (var kind in frame.Skeleton)
        {
            var moveKind = ToMoveKind(kind);
            var needsFanOut = moveKind is AFrameMoveKind.PlanStep or AFrameMoveKind.ListItem;

            if (needsFanOut)
            {
                // Without an explicit count, the fallback is every occurrence of the kind anywhere
                // in the skeleton. A result of 0 is raised to 1, so a lone entry yields at least
                // one move.
                int count = planStepCount > 0 ? planStepCount : CountKindRun(frame.Skeleton, kind);
                if (count < 1) count = 1;

                // A single skeleton entry means the legacy single-step shape; always fan out from
                // groundedUnits so default frames still render one move per discovered unit.
                if (CountKindRun(frame.Skeleton, kind) > 1)
                {
                    // When the kind repeats in the skeleton, each entry contributes exactly one
                    // move and planStepCount has no effect.
                    substantive++;
                    moves.Add(new AFrameMove(moveKind, slot++, substantive));
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    substantive++;
                    moves.Add(new AFrameMove(moveKind, slot++, substantive));
                }
            }
            else
            {
                moves.Add(new AFrameMove(moveKind, slot++, 0));
            }
        }

        return moves;
    }

    /// <summary>
    /// Fills each expanded move in order from the flattened units; a consumed unit is never reused,
    /// and unit-consuming moves reached after the units run out are Omitted. Clarify and NextMove
    /// draw on the request instead of units, and SubQuestion is always omitted here.
    /// </summary>
    public static AFramePlanExecution Execute(
        AFrameType frame,
        IReadOnlyList<string> groundedUnits,
        ILanguage language,
        AFrameMoveRequest? request = null,
        Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);

        var units = AFrameAssembler.FlattenUnits(groundedUnits, language);
        // With no request, Clarify and NextMove fall through to their skipped or omitted branches.
        var moveCtx = request ?? AFrameMoveRequest.Empty;
        int expand = CountPlanStepsToExpand(frame, units.Count, moveCtx.ExpectedPlanSteps);
        var moves = ExpandMoves(frame, expand);
        var planSubNeeds = PlanStepSubNeeds.FromMoves(moves);
        var results = new List<AFrameMoveResult>(moves.Count);

        int unitCursor = 0;
        int filled = 0;
        int omitted = 0;

        var prose = new List<string>();
        var steps = new List<string>();
        string? clarifyText = null;
        string? caveat = null;
        string? howKnown = null;
        string? nextMove = null;

        foreach (var move in moves)
        {
            switch (move.Kind)
            {
                case AFrameMoveKind.Clarify:
                    // Clarify takes no unit. A failed build is recorded as ClarifySkipped rather
                    // than Omitted, but it still raises the omitted count.
                    if (ClarifyMove.TryBuildClarifyFragment(moveCtx.ResolveClarifyNeed(), out var clarify))
                    {
                        clarifyText = clarify;
                        results.Add(new AFrameMoveResult(move, clarify, AFrameMoveStatus.Clarified));
                        filled++;
                    }
                    else
                    {
                        results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.ClarifySkipped));
                        omitted++;
                    }

                    break;

                case AFrameMoveKind.NextMove:
                    // The offer text comes only from the request's RelatedOffer, never from the
                    // units.
                    if (NextMoveOffer.TryBuildOffer(moveCtx.RelatedOffer, out var offer))
                    {
                        nextMove = offer;
                        results.Add(new AFrameMoveResult(move, offer, AFrameMoveStatus.Filled));
                        filled++;
                    }
                    else
                    {
                        results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                        omitted++;
                    }

                    break;

                case AFrameMoveKind.SubQuestion:
                    results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                    omitted++;

                    break;

                case AFrameMoveKind.PlanStep:
                case AFrameMoveKind.ListItem:
                    if (unitCursor < units.Count)
                    {
                        var raw = units[unitCursor++];
                        // A prefix is added only when the unit lacks its own marker. With step 2,
                        // "Boil water" becomes "2. Boil water" while "2) Boil water" passes
                        // through unchanged. A ListItem gets "- " unless it already starts with -,
                        // * or •.
                        var text = move.Kind == AFrameMoveKind.PlanStep && !LooksNumbered(raw)
                            ? $"{move.StepNumber}. {raw}"
                            : move.Kind == AFrameMoveKind.ListItem && !LooksBulleted(raw)
                                ? "- " + raw
                                : raw;
                        steps.Add(text);
                        results.Add(new AFrameMoveResult(move, text, AFrameMoveStatus.Filled));
                        filled++;
                    }
                    else
                    {
                        results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                        omitted++;
                    }

                    break;

                case AFrameMoveKind.LeadAnswer:
                case AFrameMoveKind.Support:
                    if (unitCursor < units.Count)
                    {
                        // These units collect in prose, which JoinExecution later joins with
                        // spaces into one paragraph.
                        var text = units[unitCursor++];
                        prose.Add(text);
                        results.Add(new AFrameMoveResult(move, text, AFrameMoveStatus.Filled));
                        filled++;
                    }
                    else
                    {
                        results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                        omitted++;
                    }

                    break;

                case AFrameMoveKind.HowKnown:
                    if (unitCursor < units.Count)
                    {
                        // Each HowKnown move consumes a unit, but only the last one assigned
                        // reaches the joined text.
                        howKnown = units[unitCursor++];
                        results.Add(new AFrameMoveResult(move, howKnown, AFrameMoveStatus.Filled));
                        filled++;
                    }
                    else
                    {
                        results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                        omitted++;
                    }

                    break;

                case AFrameMoveKind.Caveats:
                    if (unitCursor < units.Count)
                    {
                        // Remaining units before the last one join the prose; the last becomes the caveat.
                        while (unitCursor < units.Count - 1)
                            prose.Add(units[unitCursor++]);
                        // Caveats drains the cursor, so every unit-consuming move after it is
                        // omitted. For example, with 4 units left, three join the prose and the
                        // fourth becomes the caveat.
                        caveat = units[unitCursor++];
                        results.Add(new AFrameMoveResult(move, caveat, AFrameMoveStatus.Filled));
                        filled++;
                    }
                    else
                    {
                        results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                        omitted++;
                    }

                    break;

                default:
                    results.Add(new AFrameMoveResult(move, null, AFrameMoveStatus.Omitted));
                    omitted++;

                    break;
            }
        }

        // Installed plan-step slots learn the gap honestly instead of leaving a blank list.
        string? planStepGapNote = omitted > 0
                                  && moves.Any(m => m.Kind == AFrameMoveKind.PlanStep)
                                  && filled > 0
                                  && results.Any(r => r.Move.Kind == AFrameMoveKind.PlanStep
                                                      && r.Status == AFrameMoveStatus.Omitted)
                                  && !string.IsNullOrWhiteSpace(language.PlanStepGapNote)
            ? language.PlanStepGapNote.Trim()
            : null;

        var joined = JoinExecution(clarifyText, prose, steps, caveat, howKnown, planStepGapNote, nextMove);
        tracer?.Record(TraceKind.Verify,
            $"a-frame moves: filled={filled} omitted={omitted} moves={moves.Count} planSubNeeds={planSubNeeds.Count}");

        return new AFramePlanExecution(moves, results, joined, filled, omitted, planSubNeeds);
    }

    /// <summary>
    /// 012 composer entry — used for every resolved draft when the selected frame has a skeleton
    /// (default frames included). Templated move walk; <c>null</c> when nothing filled (wild fallback).
    /// </summary>
    public static string? TryRealize(
        AFrameType frame,
        IReadOnlyList<string> groundedUnits,
        ILanguage language,
        Tracer tracer,
        AFrameMoveRequest? request = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(tracer);

        // Skeletons with only layout slots skip the walk, and the assembler's result is returned
        // unchanged.
        if (NeedsMoveWalk(frame))
        {
            var execution = Execute(frame, groundedUnits, language, request, tracer);
            return execution.HasContent ? execution.Text : null;
        }

        return AFrameAssembler.TryAssemble(frame, groundedUnits, language, tracer);
    }

    /// <summary>True when the skeleton carries control / plan-step slots beyond a plain layout walk.</summary>
    public static bool NeedsMoveWalk(AFrameType frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        foreach (var kind in frame.Skeleton)
        {
            if (AnswerSlotAlphabet.IsControlMove(kind) || kind is AnswerSlotKind.PlanStep or AnswerSlotKind.ListItem)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Sizes the PlanStep fan-out as the units left after reserving one per LeadAnswer, Support,
    /// Caveats and HowKnown entry, with a floor of 1, raised to the expected count when one is
    /// given. Example: [LeadAnswer, PlanStep, Caveats] with 5 units reserves 2 and returns 3, so
    /// the lead takes unit 0, the steps take units 1–3 and the caveat takes unit 4. With expected 4
    /// it returns 4, the steps take units 1–4, and Caveats is omitted.
    /// </summary>
    private static int CountPlanStepsToExpand(AFrameType frame, int unitCount, int expectedPlanSteps)
    {
        // Returning 0 makes ExpandMoves fall back to skeleton occurrence counts, which is how a
        // skeleton with ListItem but no PlanStep gets sized.
        if (!frame.Skeleton.Any(k => k == AnswerSlotKind.PlanStep))
            return 0;

        int proseSlots = 0;
        foreach (var kind in frame.Skeleton)
        {
            // ListItem entries are not reserved here, and Clarify, NextMove and SubQuestion take
            // no units.
            if (kind is AnswerSlotKind.LeadAnswer or AnswerSlotKind.Support or AnswerSlotKind.Caveats
                or AnswerSlotKind.HowKnown)
                proseSlots++;
        }

        int remainder = Math.Max(1, unitCount - proseSlots);
        if (expectedPlanSteps > 0)
            return Math.Max(expectedPlanSteps, remainder);

        return remainder;
    }

    /// <summary>
    /// Builds the draft in a fixed order, whatever the skeleton order: clarify, prose joined by
    /// spaces, steps one per line, caveat, how-known, gap note, then next move. Sections are
    /// separated by blank lines. Blank or missing pieces are dropped, and if all are dropped the
    /// result is an empty string.
    /// </summary>
    private static string JoinExecution(
        string? clarify,
        List<string> prose,
        List<string> steps,
        string? caveat,
        string? howKnown,
        string? gapNote,
        string? nextMove)
    {
        var pieces = new List<string>();
        if (!string.IsNullOrWhiteSpace(clarify))
            pieces.Add(clarify);
        if (prose.Count > 0)
            pieces.Add(string.Join(' ', prose));
        if (steps.Count > 0)
            pieces.Add(string.Join('\n', steps));
        if (!string.IsNullOrWhiteSpace(caveat))
            pieces.Add(caveat);
        if (!string.IsNullOrWhiteSpace(howKnown))
            pieces.Add(howKnown);
        if (!string.IsNullOrWhiteSpace(gapNote))
            pieces.Add(gapNote);
        if (!string.IsNullOrWhiteSpace(nextMove))
            pieces.Add(nextMove);

        return string.Join("\n\n", pieces);
    }

    /// <summary>
    /// Unmapped slot kinds become Support, so they consume a unit as prose and never fan out.
    /// </summary>
    private static AFrameMoveKind ToMoveKind(AnswerSlotKind kind) =>
        AnswerSlotAlphabet.TryToMoveKind(kind, out var move) ? move : AFrameMoveKind.Support;

    private static int CountKindRun(IReadOnlyList<AnswerSlotKind> skeleton, AnswerSlotKind kind)
    {
        int count = 0;
        foreach (var k in skeleton)
        {
            if (k == kind)
                count++;
        }

        return count;
    }

    /// <summary>
    /// True when, after leading whitespace, one or more digits are followed by ')', '.' or ':'. So
    /// "12) step" and "3. x" match, while "12 step" and a bare "3" do not.
    /// </summary>
    internal static bool LooksNumbered(string text)
    {
        var trimmed = text.TrimStart();
        if (trimmed.Length == 0 || !char.IsDigit(trimmed[0]))
            return false;

        int i = 0;
        while (i < trimmed.Length && char.IsDigit(trimmed[i])) i++;
        return i < trimmed.Length && (trimmed[i] == ')' || trimmed[i] == '.' || trimmed[i] == ':');
    }

    private static bool LooksBulleted(string text)
    {
        var trimmed = text.TrimStart();
        return trimmed.Length > 0 && (trimmed[0] == '-' || trimmed[0] == '*' || trimmed[0] == '•');
    }
}
