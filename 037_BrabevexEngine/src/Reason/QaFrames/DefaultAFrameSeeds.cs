namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// C9.8 — <b>thin</b> valid seed <see cref="AFrameType"/> entries (<c>seed/</c> id prefix,
/// <see cref="AFrameSourceClass.Seed"/>) for pre-eval / starter-pack load into a substrate, merged
/// with induced types before C9.7 honesty demotion. Slot vocabulary is content-first
/// (<see cref="AnswerSlotKind"/>); PE still fluffs explanation — engine slots are not prose templates.
/// </summary>
public static class DefaultAFrameSeeds
{
    /// <summary>Pack / induced ids must not raw-collide with seeds — use this prefix.</summary>
    public const string IdPrefix = "seed/";

    /// <summary>
    /// Every seed id begins with IdPrefix, which IsSeedId and Find rely on to recognize reserved
    /// seeds.
    /// </summary>
    public const string DefineId = "seed/define";
    public const string HowToId = "seed/howto";
    public const string CompareId = "seed/compare";
    public const string PlanId = "seed/plan";
    public const string ThinId = "seed/thin";

    /// <summary>True for reserved thin-seed ids (<c>seed/</c> prefix).</summary>
    public static bool IsSeedId(string? id) =>
        !string.IsNullOrEmpty(id) && id.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>Natural-question differentiated seeds (disjoint frame ids).</summary>
    public static AFrameType Define { get; } = Seed(
        DefineId,
        "Define (lead + support)",
        AnswerSlotKind.LeadAnswer,
        AnswerSlotKind.Support);

    /// <summary>
    /// A single PlanStep skeleton is uniform, so grounded-fill mapping puts only the first unit on
    /// it.
    /// </summary>
    public static AFrameType HowTo { get; } = Seed(
        HowToId,
        "How-to (steps)",
        AnswerSlotKind.PlanStep);

    public static AFrameType Compare { get; } = Seed(
        CompareId,
        "Compare (lead + support × 2)",
        AnswerSlotKind.LeadAnswer,
        AnswerSlotKind.Support,
        AnswerSlotKind.Support);

    /// <summary>
    /// Both slots are PlanStep, so this skeleton is also uniform and only its first slot ever
    /// receives a mapped fill.
    /// </summary>
    public static AFrameType Plan { get; } = Seed(
        PlanId,
        "Plan (plan steps)",
        AnswerSlotKind.PlanStep,
        AnswerSlotKind.PlanStep);

    /// <summary>No content slots — honest empty default / thin fallback.</summary>
    public static AFrameType Thin { get; } = Seed(
        ThinId,
        "Thin fallback (lead only)",
        AnswerSlotKind.LeadAnswer);

    /// <summary>Default seed bundle in fixed evaluation order.</summary>
    public static IReadOnlyList<AFrameType> All { get; } = new[]
    {
        Define, HowTo, Compare, Plan, Thin,
    };

    /// <summary>
    /// Merge seed frames into <paramref name="typesById"/> when ids are not already present (induced
    /// wins on raw id). Returns the number of seeds added.
    /// </summary>
    public static int LoadInto(IDictionary<string, AFrameType> typesById)
    {
        // TryAdd leaves any existing entry untouched, so an induced frame with the same id as a
        // seed keeps its place.
        ArgumentNullException.ThrowIfNull(typesById);
        int added = 0;
        foreach (AFrameType frame in All)
        {
            if (typesById.TryAdd(frame.Id, frame))
            {
                added++;
            }
        }

        return added;
    }

    /// <summary>
    /// Ordered union: induced-first, then any missing seeds in <see cref="All"/> order. Does not mutate
    /// <paramref name="induced"/>. Use when the caller wants one list.
    /// </summary>
    public static IReadOnlyList<AFrameType> MergeWithInduced(IEnumerable<AFrameType>? induced)
    {
        // Induced frames come first and keep their order; null frames and later duplicate ids are
        // skipped, first occurrence wins.
        var result = new List<AFrameType>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (induced is not null)
        {
            foreach (AFrameType frame in induced)
            {
                if (frame is null || !seen.Add(frame.Id))
                {
                    continue;
                }

                result.Add(frame);
            }
        }

        // Seeds are appended in All order only when no induced frame already used that id.
        foreach (AFrameType seed in All)
        {
            if (seen.Add(seed.Id))
            {
                result.Add(seed);
            }
        }

        return result;
    }

    /// <summary>
    /// True when <paramref name="types"/> is null, empty or every non-null frame is
    /// <see cref="AFrameSourceClass.Seed"/> — truly empty substrate, not an exhausted learner that had states.
    /// </summary>
    public static bool CatalogIsThin(IEnumerable<AFrameType>? types)
    {
        // A null or empty sequence counts as thin, and null entries are skipped rather than making
        // the catalog non-thin.
        if (types is null)
        {
            return true;
        }

        foreach (AFrameType frame in types)
        {
            if (frame is not null && frame.SourceClass != AFrameSourceClass.Seed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Resolve a seed by id, or null when not a reserved seed.</summary>
    public static AFrameType? Find(string? id)
    {
        // Ids without the seed prefix return null without scanning, even if some other frame
        // carries that id.
        if (string.IsNullOrEmpty(id) || !IsSeedId(id))
        {
            return null;
        }

        foreach (AFrameType seed in All)
        {
            if (string.Equals(seed.Id, id, StringComparison.Ordinal))
            {
                return seed;
            }
        }

        return null;
    }

    /// <summary>
    /// qType → seed frame for QA selection glue (C9.6), or <see cref="Thin"/> when no differentiated
    /// seed applies. Ids are bootstrap qType identity, not assembled prose.
    /// </summary>
    public static AFrameType ForBootstrapQType(string? qType) =>
        qType switch
        {
            { } q when string.Equals(q, CoarseQType.Define, StringComparison.Ordinal)
                    || string.Equals(q, CoarseQType.Name, StringComparison.Ordinal) => Define,
            { } q when string.Equals(q, CoarseQType.HowTo, StringComparison.Ordinal) => HowTo,
            { } q when string.Equals(q, CoarseQType.Compare, StringComparison.Ordinal)
                    || string.Equals(q, CoarseQType.Multi, StringComparison.Ordinal) => Compare,
            { } q when string.Equals(q, CoarseQType.Plan, StringComparison.Ordinal)
                    || string.Equals(q, CoarseQType.Project, StringComparison.Ordinal) => Plan,
            _ => Thin,
        };

    /// <summary>
    /// All seeds share evidence class zero, no domain scope and Bootstrap source, which
    /// CatalogIsThin uses to tell them from induced frames.
    /// </summary>
    private static AFrameType Seed(
        string id,
        string displayName,
        params AnswerSlotKind[] skeleton) =>
        new(
            id,
            skeleton,
            Occurrences: 0,
            UsesMdlNonterminal: false,
            DisplayName: displayName,
            SourceClass: AFrameSourceClass.Seed);
}
