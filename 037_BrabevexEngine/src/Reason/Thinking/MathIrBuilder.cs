using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Types a word problem's <see cref="SituationModel"/> into a <see cref="MathIr"/>: every stated
/// quantity becomes a ground variable and the single unknown becomes the goal, tied to the
/// grounds by the one program its goal licenses — a difference between the two named sides, a
/// total over the quantities in the goal's unit, or their average. Any other shape is left
/// untyped (null), so the caller abstains instead of guessing an operation.
/// </summary>
public static class MathIrBuilder
{
    private const string GoalId = "goal";

    public static MathIr? TryBuild(SituationModel model, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(tracer);
        if (model.Unknowns.Count != 1)
        {
            tracer.Record(TraceKind.Note, $"math-ir: {model.Unknowns.Count} unknowns — not typed");
            return null;
        }
        SituationUnknown goal = model.Unknowns[0];

        var ir = new MathIr { GoalId = GoalId, RootMeasure = goal.GoalMeasure };
        var grounds = new List<(string Id, SituationQuantity Q)>();
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            SituationQuantity q = model.Quantities[i];
            if (!double.IsFinite(q.Value)) continue;
            string id = "q" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ir.AddGround(id, q.Value, q.UnitOrRole, i);
            grounds.Add((id, q));
        }
        ir.AddUnknown(GoalId, goal.GoalUnit);

        if (goal.GoalDiffMinuend is { } minuendKey && goal.GoalDiffSubtrahend is { } subtrahendKey)
        {
            if (Single(grounds, minuendKey) is not { } minuend || Single(grounds, subtrahendKey) is not { } subtrahend)
                return Untyped(tracer, "difference sides do not each name one quantity");
            // An unordered difference is the larger side less the smaller.
            if (goal.GoalDiffUnordered && minuend.Q.Value < subtrahend.Q.Value)
                (minuend, subtrahend) = (subtrahend, minuend);
            ir.AddConstraint(new MathConstraint(MathOp.Diff, GoalId, [minuend.Id, subtrahend.Id]));
            ir.LicenseNote = $"difference {minuendKey} − {subtrahendKey}";
            return ir;
        }

        if (goal.GoalIsAggregate || goal.GoalIsAverage)
        {
            var parts = grounds
                .Where(g => !g.Q.IsPercent && !g.Q.IsPositional && !g.Q.IsScaleFactor)
                .Where(g => goal.GoalUnit is null || string.Equals(g.Q.UnitOrRole, goal.GoalUnit, StringComparison.OrdinalIgnoreCase))
                .Select(g => g.Id)
                .ToList();
            if (parts.Count < 2)
                return Untyped(tracer, "fewer than two quantities in the goal's unit");
            if (goal.GoalIsAverage)
            {
                const string total = "total";
                ir.AddUnknown(total, goal.GoalUnit);
                ir.AddConstraint(new MathConstraint(MathOp.Sum, total, parts));
                ir.AddConstraint(new MathConstraint(MathOp.Scale, GoalId, [total], 1.0 / parts.Count));
                ir.LicenseNote = $"average of {parts.Count}";
            }
            else
            {
                ir.AddConstraint(new MathConstraint(MathOp.Sum, GoalId, parts));
                ir.LicenseNote = $"total of {parts.Count}";
            }
            return ir;
        }

        return Untyped(tracer, "goal licenses no typed program");
    }

    // The one ground whose bound entity or unit/role is the key; null when none or several match.
    private static (string Id, SituationQuantity Q)? Single(List<(string Id, SituationQuantity Q)> grounds, string key)
    {
        var hits = grounds.Where(g =>
            string.Equals(g.Q.BoundEntity, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(g.Q.UnitOrRole, key, StringComparison.OrdinalIgnoreCase)).ToList();
        return hits.Count == 1 ? hits[0] : null;
    }

    private static MathIr? Untyped(Tracer tracer, string why)
    {
        tracer.Record(TraceKind.Note, "math-ir: " + why + " — not typed");
        return null;
    }
}
