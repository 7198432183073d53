namespace Brabevex.Engine.Reason.QaFrames;

using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;

/// <summary>
/// C9.7 — opt-in wiring of <see cref="EmptySlotHonestyGate"/> into the live assemble path:
/// demote on omitted content slots (survivor-weight observability — the P65 mechanism),
/// win a unit on a grounded all-content fill. Substrate
/// (<see cref="QaFrameSubstrate"/> <c>ApplyHonestyDemotion</c> / <c>ApplyGroundedWin</c>) was built
/// ahead of load-bearing by design (cf. C9.2); callers thread opt-in substrate + grounded carrier
/// units; pipeline <b>default is never wired here</b> — <c>HandleQuestion</c> / <c>LoadPack</c> are
/// untouched unless a caller chooses this path.
/// </summary>
public static class AssembleHonestyFeedback
{
    /// <summary>Result of honesty + feedback for one selected frame.</summary>
    public sealed record Result(
        EmptySlotHonestyResult Honesty,
        bool Demoted,
        bool Won);

    /// <summary>
    /// Evaluate honesty for <paramref name="frame"/> over grounded carrier
    /// <paramref name="groundedUnits"/> (interned id→surface segments, unit order). Omitted content
    /// slots → single demotion unit (empty-slot suppression: never emit thin shell as a clean win);
    /// else grounded all-content → single win unit. <paramref name="tracer"/> observability-only.
    /// </summary>
    public static Result Apply(
        QaFrameSubstrate substrate,
        AFrameType frame,
        string qType,
        string aFrameId,
        IReadOnlyList<string> groundedUnits,
        ILanguage language,
        Tracer? tracer = null,
        int amount = 1)
    {
        ArgumentNullException.ThrowIfNull(substrate);
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);

        // An empty or null aFrameId falls back to the frame's own id, so trace lines and substrate
        // keys always carry a usable frame id.
        string afId = string.IsNullOrEmpty(aFrameId) ? frame.Id : aFrameId;
        IReadOnlyDictionary<int, string> slotFills =
            MapGroundedFills(frame, groundedUnits, language);
        // Only surface fills are passed; slotFills and amount stay null so the gate judges
        // omission purely from which content-slot indices received grounded text.
        EmptySlotHonestyResult honesty = EmptySlotHonestyGate.Evaluate(
            frame,
            filledByKind: null,
            filledByIndex: slotFills,
            emptySlotLimitFragment: null,
            qType: qType,
            aFrameId: afId);

        // Demotion is tried first and a win only when nothing was demoted, so one call never both
        // demotes and rewards the same frame.
        bool demoted = substrate.ApplyHonestyDemotion(honesty, amount);
        bool won = false;
        if (!demoted)
        {
            // A frame that is neither demoted nor granted a win ends as a noop, which the trace
            // records as such.
            won = substrate.ApplyGroundedWin(honesty, qType, afId, amount);
        }

        // Tracing happens after both substrate calls and reads only the result, so a missing
        // tracer never changes the outcome.
        if (tracer is not null)
        {
            string action = demoted ? "demote" : (won ? "win" : "noop");
            string reason = honesty.DemotionSignal?.ReasonCode ?? "-";
            tracer.Record(
                TraceKind.ReasoningOutcome,
                $"qa-frame honesty-feedback {action} " +
                $"qtype={qType ?? "∅"} " +
                $"aframe={afId} " +
                $"filled={honesty.FilledContentSlots.Count} " +
                $"omitted={honesty.OmittedContentSlots.Count} " +
                $"reason={reason}");
        }

        return new Result(honesty, demoted, won);
    }

    /// <summary>Convenience: honesty feedback when a frame match exists (same amount semantics as <see cref="Apply"/>).</summary>
    public static Result? TryApply(
        QaFrameSubstrate? substrate,
        QaFrameSelection? selection,
        IReadOnlyList<string> groundedUnits,
        ILanguage language,
        Tracer? tracer = null,
        int amount = 1)
    {
        // A missing substrate, selection or frame match yields null rather than an exception; the
        // argument checks below run only once a match exists.
        if (substrate is null || selection is null || !selection.HasMatch || selection.Frame is null)
        {
            return null;
        }
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);
        return Apply(
            substrate,
            selection.Frame,
            selection.QType,
            selection.AFrameId,
            groundedUnits,
            language,
            tracer,
            amount);
    }

    /// <summary>
    /// Map carrier unit segments to content-slot fills using <see cref="AFrameAssembler.FlattenUnits"/>
    /// order on dense content-slot indices — same mapping the assembler uses for populated skeletons.
    /// Uniform PlanStep/ListItem skeletons concentrate multiple units on one slot (C8 convention).
    /// </summary>
    public static IReadOnlyDictionary<int, string> MapGroundedFills(
        AFrameType frame,
        IReadOnlyList<string> groundedUnits,
        ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);

        IReadOnlyList<string> flat = AFrameAssembler.FlattenUnits(groundedUnits, language);
        var contentSlotByIndex = new Dictionary<int, string>();
        // No flattened units or an empty skeleton gives an empty map, which the gate then reads as
        // every content slot omitted.
        if (flat.Count == 0 || frame.Skeleton.Count == 0)
        {
            return contentSlotByIndex;
        }

        var contentIdx = new List<int>();
        for (int si = 0; si < frame.Skeleton.Count; si++)
        {
            if (AnswerSlotAlphabet.IsContentSlot(frame.Skeleton[si]))
            {
                contentIdx.Add(si);
            }
        }

        // A skeleton with no content slots also maps to nothing, since there is no index to place
        // text on.
        if (contentIdx.Count == 0)
        {
            return contentSlotByIndex;
        }

        // Uniform PlanStep / ListItem: concentrate flat units on the first matching content slot
        // (mirrors C8 uniform-kind fill without depending on the private assembler helper).
        if (IsUniformContent(frame.Skeleton, AnswerSlotKind.PlanStep) ||
            IsUniformContent(frame.Skeleton, AnswerSlotKind.ListItem))
        {
            // Only the first flattened unit is kept on the first content slot; presence of one
            // grounded unit is enough to mark the uniform slot as filled.
            contentSlotByIndex[contentIdx[0]] = flat[0];
            return contentSlotByIndex;
        }

        // Units fill content slots one to one in skeleton order; e.g. three content slots with two
        // units leave the third slot unfilled.
        int fc = 0;
        int last = -1;
        foreach (int si in contentIdx)
        {
            if (fc >= flat.Count)
            {
                break;
            }

            contentSlotByIndex[si] = flat[fc++];
            last = si;
        }

        // Extra units beyond the content-slot count are space-joined onto the last filled slot;
        // e.g. two slots and four units put units three and four after unit two.
        if (fc < flat.Count && last >= 0)
        {
            string overflow = string.Join(' ', flat.Skip(fc));
            contentSlotByIndex[last] = contentSlotByIndex[last] + " " + overflow;
        }

        return contentSlotByIndex;
    }

    private static bool IsUniformContent(
        IReadOnlyList<AnswerSlotKind> skeleton,
        AnswerSlotKind kind)
    {
        // Non-content slots are ignored, and a skeleton without any content slot is not uniform,
        // so it falls through to the one-to-one mapping.
        bool sawContent = false;
        foreach (AnswerSlotKind slot in skeleton)
        {
            if (!AnswerSlotAlphabet.IsContentSlot(slot))
            {
                continue;
            }

            if (slot != kind)
            {
                return false;
            }

            sawContent = true;
        }

        return sawContent;
    }
}
