using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// Lifts a legacy <see cref="QueryPlan"/> derivation into the equivalent <see cref="IntentTask"/>
/// program: each recognized plan kind maps to its typed task, and any other plan becomes a
/// <c>ResidualTask</c> carrying the original plan unchanged.
/// </summary>
public static class IntentTaskLift
{
    /// <summary>
    /// Converts a <see cref="QueryPlan"/> derivation to the equivalent
    /// <see cref="IntentTask"/> program, or <see langword="null"/> when the plan is
    /// <see langword="null"/> or a conjunction none of whose parts lift.
    /// </summary>
    public static IntentTask? FromPlan(QueryPlan? plan)
    {
        if (plan is null)
        {
            return null;
        }

        // Order matters only for the discard arm: any plan type not matched above, including
        // future ones, falls through to ResidualTask with the plan kept intact.
        return plan switch
        {
            DescribePlan d => new IntentTask.DescribeTask(d.Subject, d.Display),
            HoldsPlan h => new IntentTask.HoldsTask(h.Subject, h.Property, h.Display, h.Negated, h.SubjectPlural),
            CountPlan c => new IntentTask.CountTask(c.Set),
            NamePlan n => new IntentTask.NameTask(n.Set, n.Plural),
            ProjectPlan pr => new IntentTask.ProjectTask(pr.Anchor, pr.Direction, pr.Selector, pr.Via, pr.Display),
            ComparePlan cp => new IntentTask.CompareTask(cp.SubjectA, cp.SubjectB, cp.DisplayA, cp.DisplayB, cp.Comparative, cp.Dimensions, cp.More),
            DifferencePlan df => new IntentTask.DifferenceTask(df.SubjectA, df.SubjectB, df.DisplayA, df.DisplayB),
            ConjoinPlan j => LiftConjoin(j),
            _ => new IntentTask.ResidualTask(plan),
        };
    }

    private static IntentTask? LiftConjoin(ConjoinPlan j)
    {
        // Capacity is an upper bound; parts that lift to null are dropped, so the result may hold
        // fewer tasks than the plan had parts.
        List<IntentTask> children = new(j.Parts.Count);
        foreach (QueryPlan part in j.Parts)
        {
            // Recursion through FromPlan lets nested conjunctions lift as well; a nested
            // conjunction whose parts all vanish returns null and is skipped here.
            IntentTask? child = FromPlan(part);
            if (child is not null)
            {
                children.Add(child);
            }
        }

        // A lone surviving part is returned bare rather than wrapped, so a conjunction of one
        // never appears; none surviving yields null to the caller.
        return children.Count switch
        {
            0 => null,
            1 => children[0],
            _ => new IntentTask.ConjoinTask(children),
        };
    }
}
