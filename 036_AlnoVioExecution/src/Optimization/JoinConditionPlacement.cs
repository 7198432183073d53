/*
 * Places each join condition onto a join inside the FROM tree. Plan first gathers every inner or
 * cross-style join in pre-order (Collect), including those nested under outer joins. For each
 * condition, Lowest picks the covering join with the fewest sources. Rebase then rewrites that
 * condition's columns into slot positions within that join. Conditions placed on the same join are
 * folded into one AND chain, in input order. The unrewritten form is kept beside the rewritten
 * one, and joins are matched by reference throughout.
 */
namespace AlnoVio.Execution.Optimization;

using AlnoVio.Sql.Binding;

/// <summary>
/// Re-homes a query's conjoined join and WHERE conjuncts onto the lowest
/// non-outer join whose sources cover every column the conjunct reads.
/// Conjuncts that no such join covers, or that hold a subquery, an aggregate
/// or a slot reference, stay residual.
/// </summary>
internal static class JoinConditionPlacement
{
    /// <summary>
    /// AtJoin and BeforeRebase always share the same keys; each holds one AND chain per join.
    /// AtJoin holds the slot-rewritten form and BeforeRebase the original columns.
    /// </summary>
    internal readonly record struct Result(
        IReadOnlyDictionary<BoundJoin, BoundExpression> AtJoin,
        IReadOnlyList<BoundExpression> Residual,
        IReadOnlyDictionary<BoundJoin, BoundExpression> BeforeRebase);

    public static Result Plan(BoundSelect select)
    {
        // Without a FROM item, every condition is returned unchanged as residual.
        if (select.From is null || select.JoinConditions.Count == 0)
        {
            return new Result(
                new Dictionary<BoundJoin, BoundExpression>(ByIdentity),
                select.JoinConditions,
                new Dictionary<BoundJoin, BoundExpression>(ByIdentity));
        }

        var candidates = new List<BoundJoin>();
        Collect(select.From, candidates);

        var byJoin = new Dictionary<BoundJoin, List<BoundExpression>>(ByIdentity);
        var sourceBound = new Dictionary<BoundJoin, List<BoundExpression>>(ByIdentity);
        var residual = new List<BoundExpression>();
        foreach (var condition in select.JoinConditions)
        {
            var lowest = Lowest(condition, candidates);
            if (lowest is null)
            {
                residual.Add(condition);
                continue;
            }

            if (!byJoin.TryGetValue(lowest, out var pooled))
            {
                byJoin[lowest] = pooled = new();
                // Created together with the pooled list, so both maps gain the same key and
                // receive conditions in the same order.
                sourceBound[lowest] = new();
            }

            pooled.Add(Rebase(condition, lowest));
            sourceBound[lowest].Add(condition);
        }

        return new Result(
            byJoin.ToDictionary(
                entry => entry.Key,
                entry => Conjoin(entry.Value),
                ByIdentity),
            residual,
            sourceBound.ToDictionary(
                entry => entry.Key,
                entry => Conjoin(entry.Value),
                ByIdentity));
    }

    private static BoundJoin? Lowest(
        BoundExpression condition, List<BoundJoin> candidates)
    {
        // Source indexes the condition reads; a column repeated within the condition counts once.
        var counted = new HashSet<int>();
        foreach (var node in BoundTree.DescendantsAndSelf(condition))
        {
            if (node is BoundColumn column)
            {
                counted.Add(column.SourceIndex);
            }
            else if (node
                is BoundSubquery or BoundAggregate or BoundSlotReference)
            {
                return null;
            }
        }
        // A condition that reads no column, such as a constant comparison, matches no join and
        // stays residual.
        if (counted.Count == 0)
        {
            return null;
        }

        BoundJoin? found = null;
        // Because the comparison is a strict less-than, a tie keeps the candidate found earlier in
        // Collect's pre-order.
        var foundCount = int.MaxValue;
        foreach (var join in candidates)
        {
            var joinSources = join.Sources
                .Select(source
                    => source.Index)
                .ToHashSet();
            if (counted.IsSubsetOf(joinSources)
                && joinSources.Count < foundCount)
            {
                found = join;
                foundCount = joinSources.Count;
            }
        }
        return found;
    }

    /// <summary>
    /// Keys compare by reference, so two equal-looking joins at different places in the tree stay
    /// separate entries.
    /// </summary>
    internal static readonly IEqualityComparer<BoundJoin> ByIdentity =
        ReferenceEqualityComparer.Instance;

    private static BoundExpression Rebase(
        BoundExpression condition, BoundJoin join)
    {
        // Slots number the join's columns source by source. For example, source 0 with columns x,
        // y and source 3 with column z map to (0,x)=0, (0,y)=1 and (3,z)=2.
        var slots = new Dictionary<(int Source, string Column), int>();
        var offset = 0;
        foreach (var source in join.Sources)
        {
            foreach (var column in source.Columns)
            {
                slots[(source.Index, column.Name)] = offset++;
            }
        }
        return new ColumnToSubtreeSlotRewriter(slots).Visit(condition);
    }

    private sealed class ColumnToSubtreeSlotRewriter : BoundTreeRewriter
    {
        private Dictionary<(int Source, string Column), int> slots;

        public ColumnToSubtreeSlotRewriter(
            Dictionary<(int Source, string Column), int> slots)
        {
            this.slots = slots;
        }

        public override BoundExpression Visit(BoundExpression expression)
        {
            // A column missing from the map is left as a BoundColumn by the base visitor.
            if (expression is BoundColumn column
                && slots.TryGetValue(
                        (column.SourceIndex, column.Column.Name),
                        out var slot))
            {
                return new BoundSlotReference(
                    column.Span, column.Type, slot);
            }
            return base.Visit(expression);
        }
    }

    private static void Collect(
        BoundFromItem item, List<BoundJoin> candidates)
    {
        if (item is not BoundJoin join)
        {
            return;
        }
        // An outer join is not a candidate, but its children are still searched, so a join nested
        // beneath it can receive conditions.
        if (join.Kind
            is not (AlnoVio.Sql.Ast.JoinKind.Left
            or AlnoVio.Sql.Ast.JoinKind.Right
            or AlnoVio.Sql.Ast.JoinKind.Full))
        {
            candidates.Add(join);
        }
        Collect(join.Left, candidates);
        Collect(join.Right, candidates);
    }

    private static BoundExpression Conjoin(List<BoundExpression> conditions)
    {
        // Lists reach here only after a first Add, so index 0 exists. For [a, b, c] the result is
        // ((a AND b) AND c), taking its span and type from a.
        var result = conditions[0];
        for (var index = 1; index < conditions.Count; index++)
        {
            result = new BoundBinary(
                result.Span,
                result.Type,
                AlnoVio.Sql.Ast.BinaryOperator.And,
                result,
                conditions[index]);
        }
        return result;
    }
}
