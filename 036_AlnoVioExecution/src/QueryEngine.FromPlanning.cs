/*
 * Builds the operator tree for a bound FROM clause and supplies the planner helpers around it.
 * BuildFrom recurses through joins: each source becomes a scan, a table-valued function, a CTE or
 * a derived query, wrapped in its pushed-down filter. Each join then becomes an OPENJSON
 * expansion, an apply, an index lookup join, a hash join, a vectorized join or a nested loop,
 * depending on the join shape, the Optimize and Vectorize flags and row estimates from EstimateOf.
 * The remaining helpers fuse vectorized filters with aggregates or projections, narrow index seeks
 * to output slots and run multi-statement table-valued functions.
 */
using System.Diagnostics.CodeAnalysis;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Security;
using AlnoVio.Sql.Types;
using AlnoVio.Execution.Optimization;
using AlnoVio.Values;
using AlnoVio.Heap;
using AlnoVio.Transactions;

namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
    /// <summary>
    /// Recurses over the FROM tree. The pushed map, keyed by source index, supplies the filter
    /// placed directly on each source. The atJoin map overrides a join's own condition. The filters
    /// and joinFilters maps only feed the row estimates. A null documentSources makes every heap
    /// scan materialise its document, and readColumns feeds each scan's column mask.
    /// </summary>
    private QueryOperator BuildFrom(BoundFromItem item, ElvitiaTransaction transaction, ExpressionEvaluator evaluator,
        AccessToken token, IReadOnlyDictionary<int, BoundExpression> pushed,
        IReadOnlyDictionary<BoundJoin, BoundExpression> atJoin, IReadOnlyDictionary<int, BoundExpression> filters,
        IReadOnlyDictionary<BoundJoin, BoundExpression> joinFilters, HashSet<int>? documentSources,
        IReadOnlyDictionary<int, HashSet<string>> readColumns) {
        // A lone OPENJSON source has no outer row, so it expands against a single empty row.
        // Shredded rows that do not match are dropped (keepsUnmatched is false).
        if (item is BoundFromSource { Source.Shred: { } shred }) {
            return new OpenJsonOperator(new SingleRowOperator(), shred, evaluator, _catalog.Paths, keepsUnmatched: false);
        }

        if (item is BoundFromSource scan) {
            var source = scan.Source;
            QueryOperator op;
            switch (source) {
            case { MultiStatementTvf: { } multiStatementTvf }: {
                op = new MultiStatementTvfOperator(multiStatementTvf, evaluator, parameters => RunMultiStatementTvf(multiStatementTvf.Function, parameters, transaction));
                break;
            }
            case { ExternalTvf: { } externalTvf }: {
                op = new ExternalTvfOperator(externalTvf, evaluator);
                break;
            }
            case { RecursiveCte: { } recursive }: {
                op = PlanRecursiveCte(recursive, width: source.Columns.Count, transaction, evaluator, token);
                break;
            }
            // The working table is set only while a recursive CTE runs, so reaching this case at
            // any other time throws instead of scanning nothing.
            case { IsRecursiveWorkingTable: true }: {
                var table = _recursiveWorkingTable
                            ?? throw new InvalidOperationException("a recursive working-table scan was planned outside RecursiveCteOperator");
                op = new WorkingTableScanOperator(table, source.Columns.Count);
                break;
            }
            case { Query: { } derived }: {
                // An uncorrelated derived table is planned with 0 as the last argument; the
                // correlated APPLY case below passes the left width instead.
                op = PlanQuery(derived, null, transaction, evaluator, token, 0);
                break;
            }
            // Any temporal clause reads history; without one the source falls through to the plain
            // heap scan.
            case { Temporal: { } temporal }: {
                op = HistoryScan(source.Table, temporal, transaction, token);
                break;
            }
            default: {
                // A source's document is materialised when no document set was given, or when the
                // set names this source's index.
                op = new HeapScanOperator(_heaps(source.Table), source.Table, transaction, _transactions.CommitLog,
                    token,
                    materialiseDocument: documentSources is null || documentSources.Contains(source.Index),
                    columnMask: MaskFor(source.Table, source.Index, readColumns));
                break;
            }
            }
            var plan = op;
            // The pushed predicate wraps whichever operator was chosen above, so it also filters
            // TVF, CTE and history output. Its width is the source's own column count.
            if (pushed.TryGetValue(source.Index, out var predicate)) {
                plan = Filtered(plan, predicate, evaluator, source.Columns.Count);
            }
            return plan;
        }

        var join = (BoundJoin)item;
        if (join.Right is BoundFromSource { Source.Shred: { } rightShred }) {
            // An OPENJSON right side is itself a correlated source: it enumerates per left row, outer for a LEFT join.
            // The condition placed at the join, else its own, decides which shredded rows match.
            return new OpenJsonOperator(BuildFrom(join.Left, transaction, evaluator, token, pushed, atJoin, filters,
                joinFilters, documentSources, readColumns), rightShred, evaluator, _catalog.Paths, join.Kind == JoinKind.Left,
                atJoin.TryGetValue(join, out var atShred) ? atShred : join.Condition);
        }

        // Widths are the summed column counts of every source under each side. They fix where
        // right-side slots start in the combined row.
        var leftWidth = WidthOf(join.Left);
        var rightWidth = WidthOf(join.Right);
        // APPLY always nests loops. A correlated derived query on the right is planned with the
        // left width so it can reach the current left row; any other right side is built
        // independently. LEFT kind makes the apply outer.
        if (join.IsApply) {
            var input = BuildFrom(join.Left, transaction, evaluator, token, pushed, atJoin, filters, joinFilters, documentSources, readColumns);
            var applied = join.Right is BoundFromSource { Source.Query: { } correlated }
                ? PlanQuery(correlated, null, transaction, evaluator, token, leftWidth)
                : BuildFrom(join.Right, transaction, evaluator, token, pushed, atJoin, filters, joinFilters, documentSources, readColumns);
            return new ApplyOperator(input, applied, rightWidth, join.Kind == JoinKind.Left, evaluator);
        }

        var condition = atJoin.TryGetValue(join, out var atJoinCondition) ? atJoinCondition : join.Condition;
        // Estimates are 0 when optimisation is off or statistics are missing, and 0 means unknown.
        var onFirst = Optimize ? EstimateOf(join.Left, filters, joinFilters) : 0L;
        var onSecond = Optimize ? EstimateOf(join.Right, filters, joinFilters) : 0L;
        // The right side streams only when both estimates are known and the left is strictly
        // smaller. For example, left 100 and right 5000 gives true; 5000 and 5000 gives false, as
        // does any unknown.
        var streamsRight = onFirst > 0 && onSecond > 0 && onFirst < onSecond;
        // Both sides are built before the strategy is chosen. The index lookup path only reads the
        // table, mask and document flag from a bare heap scan. A source wrapped in a pushed filter
        // is no longer a HeapScanOperator and cannot be probed.
        var left = BuildFrom(join.Left, transaction, evaluator, token, pushed, atJoin, filters, joinFilters, documentSources, readColumns);
        var right = BuildFrom(join.Right, transaction, evaluator, token, pushed, atJoin, filters, joinFilters, documentSources, readColumns);
        // Only optimised inner joins of non-empty sides whose condition yields at least one
        // equality pair between the two sides reach the lookup or hash join.
        if (Optimize
            && join.Kind == JoinKind.Inner
            && leftWidth > 0
            && rightWidth > 0
            && Optimization.EquijoinKeys.TryExtract(condition, leftWidth, rightWidth) is { Pairs.Count: > 0 } equijoin) {
            // A unique index on either side turns the equijoin into a per-row lookup; otherwise a hash join.
            if (TryIndexLookupJoin(left, right, equijoin, leftWidth, rightWidth, onFirst, onSecond, transaction,
                    token) is { } lookup) {
                // Conjuncts that are not key equalities still have to hold, so they are re-checked
                // by a filter above the join.
                return equijoin.Residuals.Count == 0
                    ? lookup
                    : new FilterOperator(lookup, ConjoinResiduals(equijoin.Residuals), evaluator);
            }

            // The right side is built (buildLeft false) under the same condition as streamsRight.
            var hash = new HashJoinOperator(left, right, equijoin.Pairs, leftWidth, rightWidth,
                buildLeft: !(onFirst > 0 && onSecond > 0 && onFirst < onSecond));
            return equijoin.Residuals.Count == 0
                ? hash
                : new FilterOperator(hash, ConjoinResiduals(equijoin.Residuals), evaluator);
        }

        // Only INNER, LEFT and CROSS joins qualify for the columnar join. A join whose right side
        // streams stays on the nested loop.
        var vectorize = Vectorize && join.Kind is JoinKind.Inner or JoinKind.Left or JoinKind.Cross;
        if (vectorize
            && !streamsRight
            && leftWidth > 0
            && rightWidth > 0) {
            // A join condition is evaluated over the concatenated (left‑then‑right) combined row — the same
            // layout a batch's columns use — so a compatible residual prepares to a BoundSlotReference tree the
            // join splices straight into its combined batch without rebinding. A CROSS (or comma) join has no
            // condition and is the columnar product directly. Anything else falls through to the nested loop.
            var onBatch = condition is null ? null : Vectorized.BatchPredicate.Prepare(condition, evaluator.ColumnLayout, leftWidth + rightWidth);
            // A condition that cannot be prepared for batches makes the join skip the columnar
            // path and use the nested loop.
            if (condition is null || onBatch is not null) {
                return new Vectorized.VectorizedJoinOperator(left, right, onBatch, leftWidth, rightWidth, join.Kind,
                    _catalog.Paths, evaluator);
            }
        }
        // This is the general fallback for every join kind and condition. It receives
        // streamsRight, so the smaller-left ordering still applies here.
        return new NestedLoopJoinOperator(left, right, condition, leftWidth, rightWidth, join.Kind, evaluator, streamsRight);
    }

    // One boolean predicate from the residual conjuncts: AND over the whole list.
    private static BoundExpression ConjoinResiduals(IReadOnlyList<BoundExpression> residuals) {
        // The conjunction folds left-deep, so [a, b, c] becomes ((a AND b) AND c), taking the span
        // and type of the first residual. Callers only call this with at least one residual; an
        // empty list would fail on index 0.
        var combined = residuals[0];
        for (var i = 1; i < residuals.Count; i++) {
            combined = new BoundBinary(combined.Span, combined.Type, BinaryOperator.And, combined, residuals[i]);
        }
        return combined;
    }

    /// <summary>
    /// Each side is a lookup candidate only if its plan is a bare heap scan with a matching unique
    /// index. The other side's plan becomes the outer stream that drives the per-row seeks.
    /// </summary>
    private QueryOperator? TryIndexLookupJoin(QueryOperator leftPlan, QueryOperator rightPlan,
        EquijoinKeys.Extraction equijoin, int leftWidth, int rightWidth, long leftEstimate, long rightEstimate,
        ElvitiaTransaction transaction, AccessToken token) {
        (HeapScanOperator Scan, PathIndex Index, int[] Slots)? lookupRight = null;
        if (rightPlan is HeapScanOperator rightScan
            && TryUniqueLookup(rightScan, equijoin, leftWidth, lookupIsRight: true, out var rightIndex, out var rightSlots)) {
            lookupRight = (rightScan, rightIndex, rightSlots);
        }

        (HeapScanOperator Scan, PathIndex Index, int[] Slots)? lookupLeft = null;
        if (leftPlan is HeapScanOperator leftScanPlan
            && TryUniqueLookup(leftScanPlan, equijoin, leftWidth, lookupIsRight: false, out var leftIndexFound, out var leftSlotsFound)) {
            lookupLeft = (leftScanPlan, leftIndexFound, leftSlotsFound);
        }

        if (lookupLeft is null && lookupRight is null) {
            return null;
        }
        // With both sides seekable, the right side probes unless both estimates are known and the right
        // one is the smaller.
        if (lookupRight is (var scan, var index, var slots) && (lookupLeft is null
                                                                || leftEstimate <= 0
                                                                || rightEstimate <= 0
                                                                || !(rightEstimate < leftEstimate))) {
            // The left plan streams and the right table is probed. For example, estimates of 100
            // on the left and 50 on the right with both sides seekable skip this branch, so the
            // left table is probed instead.
            return new IndexLookupJoinOperator(leftPlan, _heaps(scan.Table), scan.Table, index, slots,
                equijoin.Pairs, lookupIsRight: true, transaction, _transactions.CommitLog,
                token, materialiseDocument: scan.MaterialisesDocument, scan.ColumnMask);
        }

        // Here the right plan streams and each of its rows seeks the left table.
        if (lookupLeft is (var leftScan, var leftIndex, var leftSlots)) {
            return new IndexLookupJoinOperator(rightPlan, _heaps(leftScan.Table), leftScan.Table, leftIndex,
                leftSlots, equijoin.Pairs, lookupIsRight: false, transaction, _transactions.CommitLog,
                token, materialiseDocument: leftScan.MaterialisesDocument, leftScan.ColumnMask);
        }
        return null;
    }

    // A unique seekable index whose key columns each join to a stream-side slot in this equijoin.
    private bool TryUniqueLookup(HeapScanOperator scan, EquijoinKeys.Extraction equijoin, int leftWidth,
        bool lookupIsRight, [NotNullWhen(true)] out PathIndex? index, out int[] outerKeySlots) {
        // On failure the out values are null and an empty array, which callers ignore.
        index = null;
        outerKeySlots = Array.Empty<int>();
        var table = scan.Table;
        var columns = table.Columns;
        foreach (var (_, candidate) in IndexesOf(table).Seekable) {
            // The index must be unique and have exactly as many key paths as the join has equality
            // pairs. A key can then only match if every pair lines up with one of its paths.
            if (!candidate.IsUnique || candidate.Paths.Count == 0 || candidate.Paths.Count != equijoin.Pairs.Count) {
                continue;
            }
            var keySlots = new int[candidate.Paths.Count];
            var matched = true;
            for (var key = 0; key < candidate.Paths.Count; key++) {
                PathId path = candidate.Paths[key];
                var column = -1;
                // Each key path maps to the first table column with that path. A key with no
                // column rejects this candidate.
                for (var c = 0; c < columns.Count; c++) {
                    if (columns[c].Path == path) {
                        column = c;
                        break;
                    }
                }
                if (column < 0) {
                    matched = false;
                    break;
                }
                // Slots in equijoin pairs index the combined row, so a right-table column is
                // offset by the left width. With leftWidth 3, right column 1 is slot 4.
                var lookupSlot = lookupIsRight ? leftWidth + column : column;
                var outerSlot = -1;
                foreach (var pair in equijoin.Pairs) {
                    if (lookupIsRight && pair.RightSlot == lookupSlot) {
                        outerSlot = pair.LeftSlot;
                        break;
                    }
                    if (!lookupIsRight && pair.LeftSlot == lookupSlot) {
                        // For a left-table lookup the outer row is the right side alone, so the
                        // pair's right slot is rebased. With leftWidth 3, slot 4 becomes 1.
                        outerSlot = pair.RightSlot - leftWidth;
                        break;
                    }
                }
                if (outerSlot < 0) {
                    matched = false;
                    break;
                }
                keySlots[key] = outerSlot;
            }
            // The first candidate, in the order Seekable enumerates, whose every key finds a
            // partner wins; later indexes are not compared.
            if (matched) {
                index = candidate;
                outerKeySlots = keySlots;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only for a single non-DISTINCT COUNT whose argument is bound as a literal. A COUNT over
    /// a column can skip NULLs, so it never qualifies.
    /// </summary>
    private static bool IsBareCountStar(IReadOnlyList<BoundAggregate>? aggregates)
        => aggregates is { Count: 1 }
           && aggregates[0] is { Function: BuiltInFunction.Count, IsDistinct: false, Argument: BoundLiteral };

    private static int WidthOf(BoundFromItem item) => item.Sources.Sum(source => source.Columns.Count);

    /// <summary>
    /// Returns 0 for unknown. For joins, an unknown side yields the other side's estimate. A
    /// condition from joinFilters replaces the join's own condition.
    /// </summary>
    private long EstimateOf(BoundFromItem item, IReadOnlyDictionary<int, BoundExpression> filters,
        IReadOnlyDictionary<BoundJoin, BoundExpression> joinFilters) {
        if (Statistics is null) {
            return 0L;
        }
        if (item is BoundJoin join) {
            var left = EstimateOf(join.Left, filters, joinFilters);
            var right = EstimateOf(join.Right, filters, joinFilters);
            if (left <= 0 || right <= 0) {
                return Math.Max(left, right);
            }
            // The product is computed in double so that two large estimates cannot overflow before
            // Clamp bounds it.
            var product = (double)left * right;
            var condition = joinFilters.GetValueOrDefault(join) ?? join.Condition;
            if (condition is null) {
                return Clamp(product);
            }
            // When key distinct counts are known, the product is divided by the larger count. For
            // example, 1000 × 200 rows with 200 and 50 distinct keys gives 1000. Other conditions
            // fall back to the larger input.
            if (EquijoinKeys(condition, join) is not { } distinct) {
                return Math.Max(left, right);
            }
            return Clamp(product / Math.Max(1L, Math.Max(distinct.Item1, distinct.Item2)));
        }

        var source = ((BoundFromSource)item).Source;
        // Sources with no table, such as derived queries and functions, have no statistics and
        // report unknown.
        if (source.Table is null) {
            return 0L;
        }
        var statistics = Statistics(source.Table);
        var rows = statistics.EstimatedRows;
        if (!filters.TryGetValue(source.Index, out var filter)) {
            return rows;
        }
        // A filtered source keeps at least one row. For example, 1000 rows at selectivity 0.0001
        // gives ceil(0.1), which is 1.
        return Math.Max(1L, (long)Math.Ceiling(rows * Selectivity.Of(filter, source.Table, rows, statistics)));
    }

    private static bool IsBatchable(QueryOperator plan) => plan is HeapScanOperator or IndexRangeSeekOperator;

    /// <summary>
    /// The estimate is rounded up and kept between 1 and 2^62, so the cast to long cannot overflow.
    /// </summary>
    private static long Clamp(double estimate) => (long)Math.Clamp(Math.Ceiling(estimate), 1d, (double)(1L << 62));

    private QueryOperator Filtered(QueryOperator input, BoundExpression predicate, ExpressionEvaluator evaluator, int width,
        IReadOnlyDictionary<(int Relation, string Column), int>? layout = null) {
        // The columnar filter is used only when vectorization is on, the input has columns, and
        // the predicate prepares against the given layout (empty by default) with no slot bound.
        // Otherwise the row-at-a-time filter evaluates it.
        if (Vectorize && width > 0) {
            var prepared = Vectorized.BatchPredicate.Prepare(predicate, layout ?? EmptyLayout, int.MaxValue);
            if (prepared is not null) {
                return new Vectorized.VectorizedFilterOperator(input, prepared, width, _catalog.Paths, evaluator);
            }
        }
        return new FilterOperator(input, predicate, evaluator);
    }

    /// <summary>
    /// Returns null when nothing can be fused, so the caller keeps the unfused plan. Fusion fails
    /// with no aggregates, or if any group key or aggregate argument fails to prepare for batches.
    /// </summary>
    private QueryOperator? FuseAggregates(Vectorized.VectorizedFilterOperator filter, IReadOnlyList<BoundAggregate> aggregates,
        IReadOnlyList<BoundExpression>? groupByTree, ExpressionEvaluator evaluator, int width) {
        if (aggregates.Count == 0) {
            return null;
        }
        IReadOnlyList<BoundExpression>? groupBy = null;
        if (groupByTree is { Count: > 0 } exprs) {
            groupBy = Vectorized.BatchPredicate.PrepareAll(exprs, evaluator.ColumnLayout, width);
            if (groupBy is null) {
                return null;
            }
        }
        var boundAggregates = new BoundAggregate[aggregates.Count];
        for (var i = 0; i < aggregates.Count; i++) {
            var bound = Vectorized.BatchPredicate.Prepare(aggregates[i].Argument, evaluator.ColumnLayout, width);
            if (bound is null) {
                return null;
            }
            // The aggregate is copied with its argument replaced by the batch-prepared form; all
            // other fields stay the same.
            boundAggregates[i] = aggregates[i] with { Argument = bound };
        }
        return filter.WithAggregates(boundAggregates, groupBy);
    }

    private QueryOperator? Fuse(Vectorized.VectorizedFilterOperator filter, IReadOnlyList<BoundExpression> outputs,
        ExpressionEvaluator evaluator, int width) {
        // Every output must prepare against the filter's width, or nothing is fused.
        var prepared = Vectorized.BatchPredicate.PrepareAll(outputs, evaluator.ColumnLayout, width);
        return prepared is null ? null : filter.WithProjection(prepared);
    }

    /// <summary>
    /// Matches exactly two outputs. The first must be the grouping column, matched by source index
    /// and ordinal name. The second must be a slot reference to the slot just past the input, where
    /// the count lands: with inputWidth 4 that is slot 4.
    /// </summary>
    private static bool IsCompactGroupedCountSelect(IReadOnlyList<BoundExpression> outputs, BoundColumn groupColumn, int inputWidth) {
        if (outputs.Count != 2) {
            return false;
        }
        return outputs[0] is BoundColumn group && group.SourceIndex == groupColumn.SourceIndex
                && string.Equals(group.Column.Name, groupColumn.Column.Name, StringComparison.Ordinal)
                && outputs[1] is BoundSlotReference { Slot: var countSlot } && countSlot == inputWidth;
    }

    private static QueryOperator? TryFuseSeekProjection(QueryOperator plan, IReadOnlyList<BoundExpression> outputs,
        ExpressionEvaluator evaluator) {
        // Only a seek not already projecting, whose outputs all resolve to plain slots, is
        // narrowed. Any other plan returns null.
        if (TryResolveOutputSlots(outputs, evaluator, out var slots)) {
            return plan switch {
                IndexSeekOperator seek when !seek.Projects => seek.WithProjection(slots),
                IndexRangeSeekOperator range when !range.Projects => range.WithProjection(slots),
                PathSeekOperator path when !path.Projects => path.WithProjection(slots),
                _ => null
            };
        }
        return null;
    }

    private static bool TryResolveOutputSlots(IReadOnlyList<BoundExpression> outputs, ExpressionEvaluator evaluator, out int[] slots) {
        slots = new int[outputs.Count];
        for (var index = 0; index < outputs.Count; index++) {
            // A single unresolvable output discards the partial array and fails the whole
            // projection.
            if (!evaluator.TryResolveSlot(outputs[index], out slots[index])) {
                slots = Array.Empty<int>();
                return false;
            }
        }
        // An empty output list resolves trivially but still reports false, so no zero-column
        // projection is fused.
        return outputs.Count > 0;
    }

    /// <summary>
    /// Takes the predicates keyed by source index before rebasing, which is the same keying
    /// BuildFrom uses for pushed.
    /// </summary>
    private static IReadOnlyDictionary<int, BoundExpression> pushdownFilters(BoundSelect select)
        => PredicatePushdown.Plan(select).BeforeRebase;

    /// <summary>
    /// The join-ordering model calls back into this engine. Row counts see the given filters;
    /// distinct counts ignore them.
    /// </summary>
    private JoinOrder.Model OrderingModel(IReadOnlyDictionary<int, BoundExpression> filters) => new(
        RowsOf: source => RowsOf(source, filters),
        DistinctOf: (source, column) => DistinctOf(source, column));

    /// <summary>
    /// The rows a table-valued function returns for one binding of its arguments (<c>CROSS APPLY fn(...)</c>,
    /// and a nested multi-statement call): <c>BEGIN ... END</c> has no SELECT to promote to a chain source, so
    /// this is the <see cref="PlanQuery"/> fallback for a routine it could not.
    /// </summary>
    /// <remarks>
    /// Runs the body as its own statements rather than inlining the chain: the body sees the parameters and
    /// nothing of the caller.
    /// </remarks>
    private IReadOnlyList<Row> RunMultiStatementTvf(CatalogFunction function,
        IReadOnlyDictionary<string, ElvitiaValue> parameters, ElvitiaTransaction transaction) {
        // The function must declare both a return table variable and its columns, or the call
        // throws before any statement runs.
        var table = function.ReturnTableVariable
                ?? throw new InvalidOperationException($"'{function.QualifiedName}' is not a multi-statement table-valued function");
        var output = function.ReturnTableColumns
                ?? throw new InvalidOperationException($"'{function.QualifiedName}' has no return table columns");
        var rows = new List<Row>();
        var declarations = function.Parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.Type,
            StringComparer.OrdinalIgnoreCase);
        var functionParameters = new Dictionary<string, ElvitiaValue>(parameters, StringComparer.OrdinalIgnoreCase);
        // A fresh evaluator holding only the arguments is what keeps the caller's state out of the
        // body.
        var evaluator = new ExpressionEvaluator(_catalog.Paths);
        foreach (var (name, value) in functionParameters) {
            evaluator.Parameters[name] = value;
        }

        // The body's statements append the returned rows into the shared list. They start outside
        // any loop.
        RunMultiStatementTvfStatements(function, function.Body, table, output, rows, functionParameters, declarations, evaluator, transaction, insideLoop: false);
        return rows;
    }
}
