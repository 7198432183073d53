using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Lays grounded prose units into an <see cref="AFrameType"/>'s layout slots, in skeleton order.
/// Unfilled slots are omitted — no words are forced into an empty slot; when an honest limit
/// fragment is given it is appended once for the omitted content. Filled slots are separated by
/// blank lines.
/// </summary>
public static class AFrameAssembler
{
    /// <summary>
    /// Splits each grounded unit into its sentences (the language decides the split) and returns
    /// them trimmed, in unit order, without blanks.
    /// </summary>
    public static IReadOnlyList<string> FlattenUnits(IReadOnlyList<string> groundedUnits, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);

        var flat = new List<string>();
        foreach (var unit in groundedUnits)
        {
            if (string.IsNullOrWhiteSpace(unit))
                continue;
            var sentences = language.SplitSentences(unit.Trim());
            if (sentences.Count == 0)
            {
                flat.Add(unit.Trim());
                continue;
            }
            foreach (var s in sentences)
            {
                if (!string.IsNullOrWhiteSpace(s))
                    flat.Add(s.Trim());
            }
        }
        return flat;
    }

    /// <summary>
    /// Assembles the frame from slot fills: a non-blank positional fill wins, else the fill for
    /// the slot's kind (used once per kind). Returns <c>null</c> when nothing was filled and no
    /// limit fragment applies.
    /// </summary>
    public static string? Assemble(
        AFrameType frame,
        IReadOnlyDictionary<AnswerSlotKind, string> filledByKind,
        IReadOnlyDictionary<int, string> filledByIndex,
        string? emptySlotLimitFragment = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(filledByKind);
        ArgumentNullException.ThrowIfNull(filledByIndex);

        var pieces = new List<string>();
        var kindsUsed = new HashSet<AnswerSlotKind>();
        bool omittedContent = false;
        for (int i = 0; i < frame.Skeleton.Count; i++)
        {
            var kind = frame.Skeleton[i];
            string? fragment = null;
            if (filledByIndex.TryGetValue(i, out var positional) && !string.IsNullOrWhiteSpace(positional))
                fragment = positional;
            else if (!kindsUsed.Contains(kind)
                     && filledByKind.TryGetValue(kind, out var byKind) && !string.IsNullOrWhiteSpace(byKind))
            {
                fragment = byKind;
                kindsUsed.Add(kind);
            }

            if (fragment is null)
            {
                if (AnswerSlotAlphabet.IsContentSlot(kind))
                    omittedContent = true;
                continue;
            }
            pieces.Add(fragment.Trim());
        }

        if (omittedContent && !string.IsNullOrWhiteSpace(emptySlotLimitFragment))
            pieces.Add(emptySlotLimitFragment.Trim());

        return pieces.Count == 0 ? null : string.Join("\n\n", pieces);
    }

    /// <summary>
    /// Maps the grounded units onto the frame's content slots
    /// (<see cref="AssembleHonestyFeedback.MapGroundedFills"/>) and assembles them; <c>null</c>
    /// when nothing filled.
    /// </summary>
    public static string? TryAssemble(
        AFrameType frame,
        IReadOnlyList<string> groundedUnits,
        ILanguage language,
        Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(groundedUnits);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(tracer);

        var fills = AssembleHonestyFeedback.MapGroundedFills(frame, groundedUnits, language);
        var text = Assemble(frame, new Dictionary<AnswerSlotKind, string>(), fills);
        tracer.Record(TraceKind.Verify,
            $"a-frame assemble: frame={frame.Id} filled={fills.Count} slots={frame.Skeleton.Count}");
        return text;
    }
}
