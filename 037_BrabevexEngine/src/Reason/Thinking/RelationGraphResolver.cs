
/*
 * Turns situation relations, which are either leaf quantities or affine links of the form subject
 * = scale × ref + offset, into values for every named party, then reads a goal amount from them.
 * TryResolveVerified passes each combination of alternative readings to TryResolve. It keeps a
 * result only when the readings that use the most distinct quantities agree on the value.
 * TryResolve writes each party as A·x + B in one unknown benchmark party and pushes those
 * coefficients through forward and inverse links. When a benchmark exists, it fixes x from an
 * aggregate total. All reads of quantity values go through TryLeaf.
 */
namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Resolves a situation relation graph to a goal amount.
/// </summary>
public static class RelationGraphResolver
{
    /// <summary>
    /// One solved party. Negative index fields mean no quantity is used. Inverse parties were
    /// inferred backwards: RefParty holds the constraint's subject and ValueIndex is -1.
    /// </summary>
    public sealed record ResolvedParty(
        string Subject,
        RelationKind Kind,
        double Value,
        int ValueIndex,
        string? RefParty,
        int ScaleIndex,
        int OffsetIndex,
        int OffsetSign,
        bool Inverse = false);

    /// <summary>
    /// GoalParties holds every readable party for an aggregate goal, both operands for a
    /// difference, and otherwise the single goal party. FreeParty, FreeValue and AggregateLeafIndex
    /// describe the benchmark and the total used to solve it, or are null, 0 and -1 when there is
    /// no benchmark.
    /// </summary>
    public sealed record ResolvedGraph(
        IReadOnlyList<ResolvedParty> Parties,
        IReadOnlyList<string> GoalParties,
        double Value,
        MathMeasureKind Measure,
        string? FreeParty = null,
        double FreeValue = 0,
        int AggregateLeafIndex = -1,
        bool GoalIsDifference = false);

    /// <summary>
    /// Returns null when no combination resolves, or when the highest-Consumption results differ by
    /// more than 1e-6. When they agree, the first one in enumeration order is returned.
    /// </summary>
    public static ResolvedGraph? TryResolveVerified(
        IReadOnlyList<IReadOnlyList<SituationRelation>> readingGroups,
        IReadOnlyList<int> aggregateTotals,
        IReadOnlyList<SituationQuantity> quantities,
        bool goalIsAggregate,
        string? goalParty,
        (string Left, string Right, bool Base)? goalDiff = null)
    {
        ArgumentNullException.ThrowIfNull(readingGroups);
        ArgumentNullException.ThrowIfNull(aggregateTotals);
        if (readingGroups.Count < 1) return null;
        if (readingGroups.Any(group => group.Count == 0)) return null;
        // The product of group sizes is the number of combinations; an empty group yields no
        // reading, and the cap of 64 stops enumeration early. Example: groups of 2, 3 and 4 readings
        // give 24 combinations.
        long bound = 1;
        foreach (var group in readingGroups)
        {
            bound *= Math.Max(1, group.Count);
            if (bound > 64) break;
        }

        var resolvedReadings = new List<(ResolvedGraph Graph, int Consumption)>();
        if (bound is > 0 and <= 64)
        {
            // choices works as an odometer: the last group advances fastest and carries into the
            // group before it when it wraps to 0. Enumeration ends when the first group wraps.
            // Example: for groups of sizes 2 and 2 the order is (0,0), (0,1), (1,0), (1,1).
            var choices = new int[readingGroups.Count];
            while (true)
            {
                var combination = new List<SituationRelation>(readingGroups.Count);
                for (var i = 0; i < readingGroups.Count; i++) combination.Add(readingGroups[i][choices[i]]);
                var candidate = TryResolve(combination, aggregateTotals, quantities, goalIsAggregate, goalParty, goalDiff);
                if (candidate != null) resolvedReadings.Add((candidate, Consumption(combination)));
                var advanced = false;
                for (var i = readingGroups.Count - 1; i >= 0; i--)
                {
                    if (++choices[i] < readingGroups[i].Count) { advanced = true; break; }
                    choices[i] = 0;
                }
                if (!advanced) break;
            }
        }
        else
        {
            // Above the cap only the first reading of each group is tried, so there is no
            // agreement check.
            var first = readingGroups.Select(group => group[0]).ToList();
            var candidate = TryResolve(first, aggregateTotals, quantities, goalIsAggregate, goalParty, goalDiff);
            if (candidate != null) resolvedReadings.Add((candidate, Consumption(first)));
        }
        if (resolvedReadings.Count == 0) return null;
        var maxUse = resolvedReadings.Max(result => result.Consumption);
        var strongest = resolvedReadings.Where(result => result.Consumption == maxUse).ToList();
        var value = strongest[0].Graph.Value;
        foreach (var result in strongest)
            if (Math.Abs(result.Graph.Value - value) > 1e-6) return null;
        return strongest[0].Graph;
    }

    /// <summary>
    /// Counts the distinct quantity indices used as value, scale or offset. Example: ValueIndex 0
    /// in one relation and ScaleIndex 2 plus OffsetIndex 2 in another give 2.
    /// </summary>
    private static int Consumption(IReadOnlyList<SituationRelation> relations)
    {
        var indices = new HashSet<int>();
        foreach (var relation in relations)
        {
            if (relation.ValueIndex >= 0) indices.Add(relation.ValueIndex);
            if (relation.ScaleIndex >= 0) indices.Add(relation.ScaleIndex);
            if (relation.OffsetIndex >= 0) indices.Add(relation.OffsetIndex);
        }
        return indices.Count;
    }

    /// <summary>
    /// Passes no aggregate totals, so any graph that needs a benchmark fails through this overload.
    /// </summary>
    public static ResolvedGraph? TryResolve(
        IReadOnlyList<SituationRelation> relations,
        IReadOnlyList<SituationQuantity> quantities,
        bool goalIsAggregate,
        string goalParty)
        => TryResolve(relations, Array.Empty<int>(), quantities, goalIsAggregate, goalParty);

    public static ResolvedGraph? TryResolve(
        IReadOnlyList<SituationRelation> relations,
        IReadOnlyList<int> aggregateTotals,
        IReadOnlyList<SituationQuantity> quantities,
        bool goalIsAggregate,
        string goalParty)
        => TryResolve(relations, aggregateTotals, quantities, goalIsAggregate, goalParty, null);

    public static ResolvedGraph? TryResolve(
        IReadOnlyList<SituationRelation> relations,
        IReadOnlyList<int> aggregateTotals,
        IReadOnlyList<SituationQuantity> quantities,
        bool goalIsAggregate,
        string goalParty,
        (string Left, string Right, bool Base)? goalDiff)
    {
        ArgumentNullException.ThrowIfNull(relations);
        ArgumentNullException.ThrowIfNull(aggregateTotals);
        ArgumentNullException.ThrowIfNull(quantities);
        if (relations.Count < 1) return null;
        // Subjects match case-insensitively. A subject may repeat only as one Leaf plus one Affine
        // relation. The leaf stays in byParty, and the affine relation becomes an inverse
        // constraint that infers its reference party. Any other repeat returns null.
        var byParty = new Dictionary<string, SituationRelation>(StringComparer.OrdinalIgnoreCase);
        var inverseConstraints = new List<SituationRelation>();
        foreach (var relation in relations)
        {
            if (string.IsNullOrEmpty(relation.Subject)) return null;
            if (byParty.TryAdd(relation.Subject, relation)) continue;
            var existing = byParty[relation.Subject];
            if (existing.Kind == RelationKind.Leaf && relation.Kind == RelationKind.Affine) inverseConstraints.Add(relation);
            else if (existing.Kind == RelationKind.Affine && relation.Kind == RelationKind.Leaf)
            {
                byParty[relation.Subject] = relation;
                inverseConstraints.Add(existing);
            }
            else return null;
        }
        if (!relations.Any(r => r.Kind == RelationKind.Affine)) return null;
        var readableParties = new HashSet<string>(byParty.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var relation in relations) if (relation.Kind == RelationKind.Affine && relation.RefParty != null) readableParties.Add(relation.RefParty);
        var inverseRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relation in inverseConstraints) if (relation.RefParty != null) inverseRefs.Add(relation.RefParty);
        // The benchmark is the only readable party with no relation of its own and no inverse
        // constraint that could infer it. Two such parties would leave two unknowns for one total,
        // so the graph is rejected.
        var benchmarkCandidates = readableParties.Where(name => !byParty.ContainsKey(name) && !inverseRefs.Contains(name)).ToList();
        if (benchmarkCandidates.Count > 1) return null;
        var benchmark = benchmarkCandidates.Count == 1 ? benchmarkCandidates[0] : null;

        // The benchmark is (1, 0), and a leaf is (0, value).
        var coeff = new Dictionary<string, (double A, double B)>(StringComparer.OrdinalIgnoreCase);
        if (benchmark != null) coeff[benchmark] = (1, 0);

        // A pass that resolves nothing ends the loop. Cycles, or parties that nothing reaches,
        // then fail the count check below.
        var guard = 0;
        var maxPasses = readableParties.Count + 1;
        while (coeff.Count < readableParties.Count && guard++ < maxPasses)
        {
            var advanced = false;
            foreach (var name in readableParties.Where(name => !coeff.ContainsKey(name)))
            {
                if (!byParty.TryGetValue(name, out var relation)) continue;
                if (relation.Kind == RelationKind.Leaf)
                {
                    if (!TryLeaf(quantities, relation.ValueIndex, out var value)) return null;
                    coeff[name] = (0, value);
                    advanced = true;
                    continue;
                }
                if (relation.RefParty == null || !coeff.TryGetValue(relation.RefParty, out var refC)) continue;
                var scale = 1.0;
                if (relation.ScaleIndex >= 0 && !TryLeaf(quantities, relation.ScaleIndex, out scale)) return null;
                var offset = 0.0;
                if (relation.OffsetIndex >= 0)
                {
                    if (!TryLeaf(quantities, relation.OffsetIndex, out var micro)) return null;
                    offset = relation.OffsetSign * micro;
                }
                // Example: a reference of (1, 0) with scale 2 and offset +3 gives (2, 3), that is
                // 2x + 3.
                coeff[name] = (scale * refC.A, scale * refC.B + offset);
                advanced = true;
            }

            // Once the subject is known, ref = (subject − offset) / scale, and a zero scale cannot
            // be inverted. Example: subject (0, 11), scale 2 and offset +3 give ref (0, 4).
            foreach (var relation in inverseConstraints)
            {
                if (relation.RefParty == null || !coeff.TryGetValue(relation.Subject, out var known)) continue;
                var scale = 1.0;
                if (relation.ScaleIndex >= 0 && !TryLeaf(quantities, relation.ScaleIndex, out scale)) return null;
                if (Math.Abs(scale) < 1e-12) return null;
                var offset = 0.0;
                if (relation.OffsetIndex >= 0)
                {
                    if (!TryLeaf(quantities, relation.OffsetIndex, out var micro)) return null;
                    offset = relation.OffsetSign * micro;
                }
                var inferred = (known.A / scale, (known.B - offset) / scale);
                // If the reference is already known, the inferred coefficients must match it
                // within tolerance, or the relations contradict each other.
                if (coeff.TryGetValue(relation.RefParty, out var existing))
                {
                    if (Math.Abs(existing.A - inferred.Item1) > 1e-9 || Math.Abs(existing.B - inferred.Item2) > 1e-6) return null;
                    continue;
                }
                coeff[relation.RefParty] = inferred;
                advanced = true;
            }
            if (!advanced) break;
        }
        if (coeff.Count != readableParties.Count) return null;

        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        int aggregateIndex = -1;
        // Without a benchmark only leaves seed the coefficients, so every A is 0 and B is the
        // value.
        if (benchmark is null)
        {
            foreach (var (name, (_, b)) in coeff) values[name] = b;
        }
        else
        {
            // The first aggregate total is taken as the sum of all readable parties, so sum(A)·x +
            // sum(B) = total. Example: with (1, 0) and (2, 3) and a total of 18, x = (18 − 3) / 3
            // = 5, which gives values 5 and 13.
            if (aggregateTotals.Count == 0) return null;
            aggregateIndex = aggregateTotals[0];
            if (!TryLeaf(quantities, aggregateIndex, out var total)) return null;
            var sumA = coeff.Values.Sum(c => c.A);
            var sumB = coeff.Values.Sum(c => c.B);
            // A near-zero sumA means x does not change the sum, so x cannot be solved.
            if (Math.Abs(sumA) < 1e-9) return null;
            var factor = (total - sumB) / sumA;
            foreach (var (name, (a, b)) in coeff) values[name] = a * factor + b;
            if (Math.Abs(values.Values.Sum() - total) > 1e-6) return null;
        }
        // Negative values (with a -1e-9 allowance for rounding) and non-finite values reject the
        // whole graph.
        foreach (var value in values.Values) if (!double.IsFinite(value) || value < -1e-9) return null;

        var goalReferenceDifference = false;
        List<string> targets;
        double goalValue;
        // A difference goal applies only to a non-aggregate goal. With Base set, the larger
        // operand is moved to the left. Without Base, a negative difference fails the check below.
        if (goalDiff is { } wanted && !goalIsAggregate)
        {
            if (!values.TryGetValue(wanted.Left, out var leftValue) || !values.TryGetValue(wanted.Right, out var rightValue))
                return null;
            var left = wanted.Left;
            var right = wanted.Right;
            if (wanted.Base && leftValue < rightValue)
            {
                (leftValue, rightValue) = (rightValue, leftValue);
                (left, right) = (wanted.Right, wanted.Left);
            }
            targets = [left, right];
            goalValue = leftValue - rightValue;
            goalReferenceDifference = true;
        }
        else
        {
            if (goalIsAggregate)
            {
                targets = readableParties.ToList();
                goalValue = targets.Sum(p => values[p]);
            }
            else
            {
                // A null or unknown goal party gives no result.
                if (goalParty != null && values.TryGetValue(goalParty, out var direct))
                {
                    targets = [goalParty];
                    goalValue = direct;
                }
                else return null;
            }
        }
        if (!double.IsFinite(goalValue) || goalValue < -1e-9) return null;

        // The first specified measure in relation order wins.
        var measure = MathMeasureKind.Unspecified;
        foreach (var relation in relations)
            if (relation.Measure != MathMeasureKind.Unspecified) { measure = relation.Measure; break; }
        var parties = new List<ResolvedParty>(byParty.Count);
        foreach (var (name, relation) in byParty)
            parties.Add(new(name, relation.Kind, values[name], relation.ValueIndex, relation.RefParty, relation.ScaleIndex, relation.OffsetIndex, relation.OffsetSign));
        // An inverse constraint whose reference party has no relation of its own is reported as an
        // Inverse party pointing back at the constraint's subject.
        foreach (var relation in inverseConstraints)
        {
            if (relation.RefParty == null || byParty.ContainsKey(relation.RefParty)) continue;
            parties.Add(new(relation.RefParty, RelationKind.Affine, values[relation.RefParty], -1, relation.Subject, relation.ScaleIndex, relation.OffsetIndex, relation.OffsetSign, Inverse: true));
        }
        return new(parties, targets, goalValue, measure, benchmark, benchmark is not null ? values[benchmark] : 0.0, aggregateIndex, goalReferenceDifference);
    }

    /// <summary>
    /// Fails for an index outside the list or a non-finite quantity, leaving value at 0. Callers
    /// turn any failure into a null graph.
    /// </summary>
    private static bool TryLeaf(IReadOnlyList<SituationQuantity> quantities, int index, out double value)
    {
        value = 0;
        if (index < 0 || index >= quantities.Count) return false;
        var number = quantities[index].Value;
        if (!double.IsFinite(number)) return false;
        value = number;
        return true;
    }
}
