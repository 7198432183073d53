namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// IMP-M125 (alpha).4) — Structured empty content slot assembler path: drop-or-limit
/// with explicit honesty meta. Never forces words into empty slots.
///
/// The canonical <see cref="AFrameAssembler"/> already omits unfilled slots; this gate
/// layer adds: (a) structured assemble result with filled vs omitted slot accounting,
/// (b) an honest-limit flag when a limit fragment covers omitted slots, (c) demotion
/// signal when content slots were empty.
/// </summary>
public static class EmptySlotHonestyGate
{
    public const string ReasonEmptyContentSlotsOmitted = "empty-content-slots-omitted";
    public const string ReasonAllContentSlotsEmpty = "all-content-slots-empty";

    /// <summary>
    /// Assemble a frame with structured empty-slot honesty accounting.
    /// Omits empty content slots (drop with audit); passes the honest limit
    /// fragment to the assembler when configured, never invents facts.
    /// </summary>
    public static EmptySlotHonestyResult Evaluate(
        AFrameType frame,
        IReadOnlyDictionary<AnswerSlotKind, string>? filledByKind = null,
        IReadOnlyDictionary<int, string>? filledByIndex = null,
        string? emptySlotLimitFragment = null,
        string? qType = null,
        string? aFrameId = null)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var byKind = filledByKind ?? EmptyByKind;
        var byIndex = filledByIndex ?? EmptyByIndex;
        var hasHonestLimit = !string.IsNullOrWhiteSpace(emptySlotLimitFragment);

        var filled = new List<AnswerSlotKind>();
        var omitted = new List<AnswerSlotKind>();
        var forcedFillAvoided = false;

        for (var i = 0; i < frame.Skeleton.Count; i++)
        {
            var kind = frame.Skeleton[i];
            // Only content slots are accounted; other skeleton kinds are neither filled nor
            // omitted.
            if (!AnswerSlotAlphabet.IsContentSlot(kind))
                continue;

            var fragment = ResolveFragment(frame, index: i, byKind, byIndex);
            if (!string.IsNullOrWhiteSpace(fragment))
            {
                filled.Add(kind);
                continue;
            }

            omitted.Add(kind);
            // Set once on the first omitted slot, and only when a non-blank limit fragment was
            // supplied.
            if (hasHonestLimit && !forcedFillAvoided)
                forcedFillAvoided = true;
        }

        // Assembly is delegated; the counts above only mirror which slots it should have left out.
        var text = AFrameAssembler.Assemble(frame, byKind, byIndex, emptySlotLimitFragment);
        // The limit counts as used only when a slot was omitted and the assembler produced text.
        var usedHonestLimit = forcedFillAvoided && text is not null;

        EmptySlotDemotionSignal? demotion = null;
        // No signal when every content slot was filled, including a frame with no content slots.
        if (omitted.Count > 0)
        {
            // Any omitted content slot suggests demotion. All-empty gets its own reason; e.g. 0
            // filled and 3 omitted gives "all-content-slots-empty" with count 3.
            var allEmpty = filled.Count == 0;
            demotion = new EmptySlotDemotionSignal(
                ReasonCode: allEmpty ? ReasonAllContentSlotsEmpty : ReasonEmptyContentSlotsOmitted,
                OmittedContentSlotCount: omitted.Count,
                Suggested: true,
                QType: qType,
                AFrameId: aFrameId ?? frame.Id);
        }

        return new EmptySlotHonestyResult(
            Text: text,
            FilledContentSlots: filled,
            OmittedContentSlots: omitted,
            ForcedFillAvoided: true,
            UsedHonestLimit: usedHonestLimit,
            DemotionSignal: demotion);
    }

    /// <summary>
    /// True when <paramref name="text"/> is only existing fragments joined by
    /// blank-line separators (no empty-slot sentence invention). For unit/property
    /// tests over the dropped-slot sidecar path.
    /// </summary>
    public static bool ContainsOnlyGroundedFragments(
        string? text,
        IEnumerable<string> groundedFragments,
        string? honestLimitFragment = null)
    {
        // Null or blank text holds no invented sentence and passes.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var allowed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fragment in groundedFragments)
        {
            if (!string.IsNullOrWhiteSpace(fragment))
                allowed.Add(fragment.Trim());
        }

        if (!string.IsNullOrWhiteSpace(honestLimitFragment))
            allowed.Add(honestLimitFragment.Trim());

        // Paragraphs split on blank lines; each must equal one allowed fragment or be several
        // joined by single spaces.
        foreach (var paragraph in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = paragraph.Trim();
            if (trimmed.Length == 0)
                continue;

            if (!allowed.Contains(trimmed) && !IsSpaceJoinOfAllowed(trimmed, allowed))
                return false;
        }

        return true;
    }

    static string? ResolveFragment(
        AFrameType frame,
        int index,
        IReadOnlyDictionary<AnswerSlotKind, string> byKind,
        IReadOnlyDictionary<int, string> byIndex)
    {
        // A non-blank positional entry wins over the kind entry; a blank one falls through to the
        // kind lookup.
        if (byIndex.TryGetValue(index, out var positional) && !string.IsNullOrWhiteSpace(positional))
            return positional;

        var kind = frame.Skeleton[index];
        return byKind.TryGetValue(kind, out var byKindValue) ? byKindValue : null;
    }

    static bool IsSpaceJoinOfAllowed(string paragraph, HashSet<string> allowed)
    {
        var remaining = paragraph.AsSpan().Trim();
        if (remaining.Length == 0)
            return true;

        // Longest first, so a fragment that is a prefix of a longer one does not win the match and
        // strand the remainder.
        var fragments = allowed
            .OrderByDescending(static a => a.Length)
            .ToArray();

        while (remaining.Length > 0)
        {
            var matched = false;
            foreach (var fragment in fragments)
            {
                if (fragment.Length == 0 || fragment.Length > remaining.Length)
                    continue;
                if (!remaining.StartsWith(fragment.AsSpan(), StringComparison.Ordinal))
                    continue;

                remaining = remaining[fragment.Length..];
                // Only one space is skipped between fragments; double spaces make the next match
                // fail.
                if (remaining.Length > 0 && remaining[0] == ' ')
                    remaining = remaining[1..];
                matched = true;
                break;
            }

            if (!matched)
                return false;
        }

        return true;
    }

    static readonly IReadOnlyDictionary<AnswerSlotKind, string> EmptyByKind =
        new Dictionary<AnswerSlotKind, string>(0);
    static readonly IReadOnlyDictionary<int, string> EmptyByIndex =
        new Dictionary<int, string>(0);
}

/// <summary>
/// Result of a structured empty-slot honesty assembly pass.
/// </summary>
public sealed record EmptySlotHonestyResult(
    string? Text,
    IReadOnlyList<AnswerSlotKind> FilledContentSlots,
    IReadOnlyList<AnswerSlotKind> OmittedContentSlots,
    bool ForcedFillAvoided,
    bool UsedHonestLimit,
    EmptySlotDemotionSignal? DemotionSignal);
