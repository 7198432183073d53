namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// C9.4a.2e — LangPack-shaped coarse routing ids (bootstrap grid parity with
/// <c>reference/c94a2_qa_frames.py</c> COARSE_ORDER + unknown). Distinct from
/// <see cref="Tracing.QuestionShape"/> and from <c>LangStore</c> disk pack ids.
/// </summary>
public static class CoarseQType
{
    /// <summary>
    /// These ids are compared ordinally, so case or spacing differences never match a bootstrap id.
    /// </summary>
    public const string Count = "count";
    public const string Define = "define";
    public const string Compare = "compare";
    public const string Name = "name";
    public const string Extreme = "extreme";
    public const string Project = "project";
    public const string Derive = "derive";
    public const string Multi = "multi";
    public const string Holds = "holds";
    public const string HowTo = "howto";
    public const string Plan = "plan";
    public const string Unknown = "unknown";

    /// <summary>Fixed bootstrap row order (C9.4a.2e grid — not a dict, no hash iteration).</summary>
    public static readonly IReadOnlyList<string> BootstrapIds = new[]
    {
        Count, Define, Compare, Name, Extreme, Project, Derive, Multi, Holds, HowTo, Plan, Unknown,
    };

    /// <summary>True iff <paramref name="id"/> is one of the twelve frozen bootstrap coarse ids.</summary>
    public static bool IsBootstrapId(string id)
    {
        // Null or empty input is rejected before the scan; the linear search over twelve entries
        // keeps lookup order fixed.
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        // Ordinal equality means only the exact lowercase spellings above count as bootstrap ids.
        foreach (string known in BootstrapIds)
        {
            if (string.Equals(known, id, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Map a parsed <see cref="Understanding.QueryPlan"/> to its coarse qType id.</summary>
    public static string FromPlan(Understanding.QueryPlan? plan) =>
        plan switch
        {
            null => Unknown,
            Understanding.CountPlan => Count,
            Understanding.DescribePlan => Define,
            Understanding.DifferencePlan => Compare,
            Understanding.ComparePlan => Compare,
            Understanding.NamePlan => Name,
            Understanding.ExtremePlan => Extreme,
            Understanding.NearestPlan => Extreme,
            Understanding.ProjectPlan => Project,
            Understanding.ArithmeticPlan => Derive,
            Understanding.ConjoinPlan => Multi,
            Understanding.HoldsPlan => Holds,
            Understanding.ModalHoldsPlan => Holds,
            Understanding.FuzzyHoldsPlan => Holds,
            _ => Unknown,
        };
}
