using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution.Optimization;

/// <summary>
/// Moves each conjunct of a SELECT's WHERE clause onto the one table source whose columns it reads,
/// so that a filter below a join cuts a scan before the join runs instead of after it.
/// </summary>
/// <remarks>
/// <para>Nothing is planned unless the SELECT has a WHERE clause, a FROM clause and at least two sources.
/// A conjunct is moved only when it reads exactly one source's columns and every one of those columns
/// can be re-expressed as a slot in that source's own columns. Anything else stays in the residual WHERE.
/// </para>
/// <para>Two shapes are refused on top of that. A conjunct that reads a source on the null padded side of
/// an outer join is not moved, because running it on the padded input is not the same as running it
/// beside the padding: <c>b.id IS NULL</c> is true exactly on the padded rows, which a filter below the
/// join never sees. A source that carries an XML shred (<see cref="BoundSource.Shred"/>) or a TVF
/// (<see cref="BoundSource.Query"/>) is not a target either, and neither is a conjunct that holds a
/// subquery, an aggregate or a slot reference.
/// </para>
/// <para>
/// The conjuncts are taken apart on the Left and Right of each AND node of the WHERE clause, and the
/// ones that land on the same source are joined again into left-nested ANDs.
/// </para>
/// </remarks>
internal static class PredicatePushdown
{
    /// <summary>
    /// One planned split. <see cref="ToSource"/> maps a source index to the conjunct to apply when
    /// reading that source's rows, rebased onto the source's own columns; <see cref="Residual"/> is what
    /// is left for the rest of the WHERE, null when nothing was left over. <see cref="BeforeRebase"/> is
    /// the same conjunct exactly as the WHERE had it, keyed by the same source index.
    /// </summary>
    internal readonly record struct Result(
        IReadOnlyDictionary<int, BoundExpression> ToSource,
        BoundExpression? Residual,
        IReadOnlyDictionary<int, BoundExpression> BeforeRebase);

    public static Result Plan(BoundSelect @select)
    {
        if (@select.Where is null || @select.From is null || @select.Sources.Count < 2)
        {
            // The WHERE clause comes back whole as the residual, with nothing pushed.
            return new(new Dictionary<int, BoundExpression>(), @select.Where, new Dictionary<int, BoundExpression>());
        }

        var paddedSources = new HashSet<int>();
        // The outermost item starts unpadded, so a tree of inner joins marks nothing.
        MarkPadded(@select.From, paddedSources, alreadyPadded: false);

        // ToDictionary throws on a repeated index, so each source index must be unique.
        var sourcesByIndex = @select.Sources.ToDictionary(source => source.Index);
        var perSource = new Dictionary<int, List<BoundExpression>>();
        var original = new Dictionary<int, List<BoundExpression>>();
        var residual = new List<BoundExpression>();

        foreach (var conjunct in Conjuncts(@select.Where))
        {
            var target = Target(conjunct, paddedSources, sourcesByIndex);
            if (target is not null)
            {
                // A conjunct that reads a column the source cannot serve stays in the residual,
                // so every other conjunct can still be pushed.
                var rebased = Rebase(conjunct, target);
                if (rebased is not null)
                {
                    if (!perSource.TryGetValue(target.Index, out var list))
                    {
                        // Both lists are created together, so ToSource and BeforeRebase always
                        // carry the same keys.
                        perSource[target.Index] = list = new List<BoundExpression>();
                        original[target.Index] = new List<BoundExpression>();
                    }
                    list.Add(rebased);
                    original[target.Index].Add(conjunct);
                    continue;
                }
            }

            residual.Add(conjunct);
        }

        // The null-forgiving operator holds because a list is only created just before its first
        // Add, so no list is empty.
        return new Result(
            perSource.ToDictionary(entry => entry.Key, entry => Conjoin(entry.Value)!),
            Conjoin(residual),
            original.ToDictionary(entry => entry.Key, entry => Conjoin(entry.Value)!));
    }

    /// <summary>
    /// The one source a conjunct reads; null when the conjunct reads none, reads more than one, holds
    /// a subquery, an aggregate or a slot reference, or reads a source that is null padded or carries
    /// a TVF or an XML shred.
    /// </summary>
    private static BoundSource? Target(
        BoundExpression conjunct,
        HashSet<int> padded,
        Dictionary<int, BoundSource> sources)
    {
        var read = new HashSet<int>();
        foreach (var node in BoundTree.DescendantsAndSelf(conjunct))
        {
            switch (node)
            {
                case BoundColumn column:
                    read.Add(column.SourceIndex);
                    break;

                case BoundSubquery or BoundAggregate:
                    // A subquery reads from another scope entirely, and rebasing its slots by the
                    // same offsets as the rest would point at the wrong ordinal; an aggregate
                    // cannot sit in WHERE to be moved in the first place, so it is never a target.
                    return null;

                case BoundSlotReference:
                    // A conjunct already expressed in slots is left where it is.
                    return null;
            }
        }

        // A conjunct that reads no column, such as one built only from constants, also stays in
        // the residual, as does one that spans two sources.
        if (read.Count != 1)
        {
            return null;
        }

        var index = read.First();
        // A column whose source index is not among the SELECT's sources stays in the residual
        // rather than being pushed.
        return !padded.Contains(index)
                && sources.TryGetValue(index, out var source)
                && source.Query is null
                && source.Shred is null
            ? source
            : null;
    }

    /// <summary>
    /// The conjunct with every column reference re-expressed as a slot in that source's own columns;
    /// null when the conjunct reads a column name the source does not have, which then stays in WHERE.
    /// </summary>
    private static BoundExpression? Rebase(BoundExpression conjunct, BoundSource source)
    {
        var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var ordinal = 0; ordinal < source.Columns.Count; ordinal++)
        {
            // Names compare without case. If two columns share a name, the later ordinal
            // overwrites the earlier one.
            slots[source.Columns[ordinal].Name] = ordinal;
        }

        var rewriter = new ColumnToSlotRewriter(slots);
        var rebased = rewriter.Visit(conjunct);
        return rewriter.Failed ? null : rebased;
    }

    /// <summary>
    /// Marks every source reachable from the null-padded side(s) of an outer join, because a
    /// conjunct that reads one of them must stay in WHERE where it is evaluated beside the padding
    /// rather than on the source inside it.
    /// </summary>
    private static void MarkPadded(BoundFromItem item, HashSet<int> padded, bool alreadyPadded)
    {
        if (alreadyPadded)
        {
            // Sources already added by an outer call are ignored by the set, so the deeper
            // recursive calls can repeat them safely.
            foreach (var source in item.Sources)
            {
                padded.Add(source.Index);
            }
        }

        if (item is not BoundJoin join)
        {
            return;
        }

        // A join pads the side that may be missing. For a LEFT JOIN b, b is padded, and so is
        // every source nested under b, because alreadyPadded is passed down the recursion.
        var leftPadded = join.Kind is JoinKind.Right or JoinKind.Full;
        var rightPadded = join.Kind is JoinKind.Left or JoinKind.Full;
        MarkPadded(join.Left, padded, alreadyPadded || leftPadded);
        MarkPadded(join.Right, padded, alreadyPadded || rightPadded);
    }

    /// <summary>
    /// The conjuncts of a predicate that an AND tree joins, flattened; anything that is not an AND
    /// is returned as a single conjunct of itself.
    /// </summary>
    private static IEnumerable<BoundExpression> Conjuncts(BoundExpression predicate)
    {
        // The left side is walked before the right, so conjuncts keep their written order. For
        // example, (p AND q) AND r yields p, q, r.
        if (predicate is BoundBinary { Operator: BinaryOperator.And } conjunction)
        {
            foreach (var conjunct in Conjuncts(conjunction.Left))
            {
                yield return conjunct;
            }

            foreach (var conjunct in Conjuncts(conjunction.Right))
            {
                yield return conjunct;
            }

            yield break;
        }

        yield return predicate;
    }

    /// <summary>
    /// Re-joins a non-empty run of conjuncts into left-nested ANDs, or null for an empty run
    /// (no residual left over).
    /// </summary>
    private static BoundExpression? Conjoin(List<BoundExpression> conjuncts)
    {
        if (conjuncts.Count == 0)
        {
            return null;
        }

        var combined = conjuncts[0];
        for (var ordinal = 1; ordinal < conjuncts.Count; ordinal++)
        {
            // Span and Type come from the first conjunct. For example, [p, q, r] becomes ((p AND
            // q) AND r).
            combined = new BoundBinary(combined.Span, combined.Type, BinaryOperator.And, combined, conjuncts[ordinal]);
        }

        return combined;
    }

    /// <summary>
    /// Rewrites every column a conjunct reads to the slot that column occupies in its own source's
    /// values array; tracks a column the source does not serve, which fails the conjunct rather than
    /// guess at a slot.
    /// </summary>
    private sealed class ColumnToSlotRewriter(Dictionary<string, int> slots) : BoundTreeRewriter
    {
        public bool Failed { get; private set; }

        public override BoundExpression? Visit(BoundExpression expression)
        {
            if (expression is not BoundColumn column)
            {
                return base.Visit(expression);
            }

            // The lookup goes by column name alone. That is enough only because Target has already
            // limited the conjunct to columns of this one source.
            if (!slots.TryGetValue(column.Column.Name, out var slot))
            {
                Failed = true;
                // Failed never resets, so one unknown column is enough for Rebase to discard the
                // whole rewritten conjunct.
                return expression;
            }

            return new BoundSlotReference(
                column.Span,
                column.Type,
                slot);
        }
    }
}
