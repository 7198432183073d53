using AlnoVio.Execution.Optimization;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
    /// <summary>The fraction of the <paramref name="span"/> that the optional <paramref name="low"/>..<paramref name="high"/> bounds cover.</summary>
    private static double? Interpolate(
        (ElvitiaValue Low, ElvitiaValue High) span,
        ElvitiaValue? low,
        ElvitiaValue? high)
    {
        // Null means no estimate: the span ends must both be numeric and the span must be
        // non-empty, which also keeps the division below off zero.
        if (!TryNumber(span.Low, out var lowNumber) ||
            !TryNumber(span.High, out var highNumber) ||
            highNumber <= lowNumber)
        {
            return null;
        }

        // Bounds outside the span are clamped to it. Over a span of 0..100, bounds -10..50 give
        // 0.5 and bounds 20..50 give 0.3. Inclusivity is not considered.
        var clampedLow = lowNumber;
        var clampedHigh = highNumber;
        if (low is { } boundLow)
        {
            // A bound that is not numeric makes the whole estimate unknown rather than unbounded
            // on that side.
            if (!TryNumber(boundLow, out var number))
            {
                return null;
            }

            clampedLow = Math.Max(clampedLow, number);
        }

        if (high is { } boundHigh)
        {
            if (!TryNumber(boundHigh, out var number))
            {
                return null;
            }

            clampedHigh = Math.Min(clampedHigh, number);
        }

        // Bounds that miss the span or cross each other cover nothing, so the result stays within
        // 0..1.
        return clampedHigh <= clampedLow
            ? 0d
            : (clampedHigh - clampedLow) / (highNumber - lowNumber);
    }

    /// <summary>
    /// Large Int64 and Decimal values may round when converted to double, which is enough for an
    /// estimate.
    /// </summary>
    private static bool TryNumber(ElvitiaValue value, out double number)
    {
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Int64:
                number = value.AsInt64;
                return true;

            case ElvitiaTypeCode.Double:
                number = value.AsDouble;
                return true;

            case ElvitiaTypeCode.Decimal:
                number = (double)value.AsDecimal;
                return true;

            default:
                number = 0;
                return false;
        }
    }

    private static bool Within(
        ElvitiaValue value,
        ElvitiaValue? low,
        bool lowInclusive,
        ElvitiaValue? high,
        bool highInclusive)
    {
        // A missing bound leaves that side open. A value equal to a bound passes only when that
        // bound is inclusive.
        if (low is { } boundLow)
        {
            var comparison = value.CompareTo(boundLow);
            if (comparison < 0 || (comparison == 0 && !lowInclusive))
            {
                return false;
            }
        }

        if (high is { } boundHigh)
        {
            var comparison = value.CompareTo(boundHigh);
            if (comparison > 0 || (comparison == 0 && !highInclusive))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The one-sided comparisons on a pinned path of <paramref name="table"/> in
    /// <paramref name="predicate"/>, with the literal side already projected to the path's column
    /// type.
    /// </summary>
    private IEnumerable<(PathId Path, ElvitiaValue Value, BinaryOperator Comparison, BoundExpression LiteralSide)>
        RangeTerms(BoundExpression predicate, CatalogTable table, ExpressionEvaluator evaluator)
    {
        // Only AND is descended. Comparisons under OR or NOT never yield a term, because the row
        // need not satisfy them.
        if (predicate is BoundBinary { Operator: BinaryOperator.And } conjunction)
        {
            foreach (var term in RangeTerms(conjunction.Left, table, evaluator))
            {
                yield return term;
            }

            foreach (var term in RangeTerms(conjunction.Right, table, evaluator))
            {
                yield return term;
            }

            yield break;
        }

        if (predicate is not BoundBinary
            {
                Operator: BinaryOperator.Less or
                BinaryOperator.LessOrEqual or
                BinaryOperator.Greater or
                BinaryOperator.GreaterOrEqual
            } binary)
        {
            yield break;
        }

        // The path-on-the-left reading wins, and the early break keeps a comparison to one term.
        // When the left side is a path but the right is not a usable value, the reversed reading
        // is still tried.
        if (SeekPath(binary.Left, table) is { } left)
        {
            if (TrySeekValue(binary.Right, left.Type, evaluator, out var value, out var side))
            {
                yield return (left.Path, value, binary.Operator, side);
                yield break;
            }
        }

        if (SeekPath(binary.Right, table) is { } right)
        {
            if (TrySeekValue(binary.Left, right.Type, evaluator, out var value, out var side))
            {
                // `5 < x` is reported as `x > 5`, so the operator always reads with the path on
                // its left.
                yield return (right.Path, value, Flip(binary.Operator), side);
            }
        }
    }

    /// <summary>
    /// Only the four ordering operators reach this method. Any other operator is returned
    /// unchanged.
    /// </summary>
    private static BinaryOperator Flip(BinaryOperator comparison) => comparison switch
    {
        BinaryOperator.Less => BinaryOperator.Greater,
        BinaryOperator.LessOrEqual => BinaryOperator.GreaterOrEqual,
        BinaryOperator.Greater => BinaryOperator.Less,
        BinaryOperator.GreaterOrEqual => BinaryOperator.LessOrEqual,
        _ => comparison
    };

    /// <summary>
    /// The pinned path and source type of a side that is the indexed value of its own table: a
    /// column of the table, its implicit conversion, or the pinned extraction of its document.
    /// </summary>
    private static SeekTarget? SeekPath(BoundExpression expression, CatalogTable table)
    {
        if (expression is BoundColumn column)
        {
            return new SeekTarget(column.Column.Path, column.Column.Type);
        }

        // Only implicit conversions are looked through. An explicit conversion is not treated as
        // the indexed value.
        if (expression is BoundConversion { IsImplicit: true } conversion)
        {
            return SeekPath(conversion.Operand, table);
        }

        // An extraction counts only when its path is pinned to a non-document column, whose type
        // then becomes the seek type.
        if (expression is BoundJsonAccess access && access.PinnedPath is { } path &&
            Pinning(table, path) is { } pinned)
        {
            return new SeekTarget(path, pinned.Type);
        }

        return null;
    }

    /// <summary>The column of <paramref name="table"/> carrying <paramref name="path"/>, or null.</summary>
    /// <remarks>The document column is never returned.</remarks>
    private static CatalogColumn? Pinning(CatalogTable table, PathId path)
    {
        foreach (var column in table.Columns)
        {
            // The first matching column wins. The document column is skipped even when its path
            // matches.
            if (column.Path == path && !ReferenceEquals(column, table.DocumentColumn))
            {
                return column;
            }
        }

        return null;
    }

    /// <summary>
    /// The bound value of a row-independent expression converted to <paramref name="target"/>.
    /// Fails when the expression depends on the row, or when it or its conversion is null-like.
    /// </summary>
    private static bool TrySeekValue(
        BoundExpression expression,
        SqlType target,
        ExpressionEvaluator evaluator,
        out ElvitiaValue value,
        out BoundExpression converted)
    {
        value = ElvitiaValue.Undefined;
        // On failure the caller gets the unconverted expression back.
        converted = expression;
        // The row-independence check is what makes evaluating against an empty row below
        // meaningful.
        if (!IsRowIndependent(expression))
        {
            return false;
        }

        var environment = Row.Empty;
        var left = evaluator.Evaluate(expression, environment);
        // A null-like literal such as `x = NULL` yields no seek value, before any conversion is
        // attempted.
        if (left.IsNullLike)
        {
            return false;
        }

        converted = new BoundConversion(expression.Span, target, expression, false, true);
        value = evaluator.Evaluate(converted, environment);
        return !value.IsNullLike;
    }

    /// <summary>Constants and parameters, through any conversions.</summary>
    private static bool IsRowIndependent(BoundExpression expression) => expression switch
    {
        BoundLiteral or BoundParameter => true,
        BoundConversion conversion => IsRowIndependent(conversion.Operand),
        _ => false
    };

    /// <summary>
    /// The column mask a seek-driven leaf scan needs for the expressions evaluated above it, or null
    /// when it equals the seek's current mask or a subquery above it makes the columns read unknown.
    /// Coverage sets resolve by (source, name): two sources can share a column name.
    /// </summary>
    private static bool[]? NarrowSeekMask(
        BoundSelect select,
        IReadOnlyList<BoundSortKey> orderBy,
        IndexSeekOperator seek,
        CatalogTable table)
    {
        // Keyed by source index and then name, because two sources can share a column name.
        var covered = new Dictionary<int, HashSet<string>>();
        var sourceIndex = select.Sources[0].Index;
        foreach (var expression in ExpressionsAboveSeek(select, orderBy))
        {
            foreach (var node in BoundTree.DescendantsAndSelf(expression))
            {
                switch (node)
                {
                    // A correlated subquery can read any column of the scanned table, so the seek
                    // keeps its mask, as ReadColumns keeps every column.
                    case BoundSubquery:
                        return null;

                    case BoundColumn column:
                        MarkRead(covered, column.SourceIndex, column.Column.Name);
                        break;

                    // A pinned extraction marks the pinned column instead of the document. This
                    // happens only for the first source, which is the one the seek scans.
                    case BoundJsonAccess { PinnedPath: { } path } access
                        when access.Source is BoundColumn { SourceIndex: var source } &&
                             Pinning(table, path) is { } pinned &&
                             source == sourceIndex:
                        MarkRead(covered, sourceIndex, pinned.Name);
                        break;
                }
            }
        }

        var mask = MaskFor(table, sourceIndex, covered);
        // Null tells the caller the seek's mask needs no change. A null from MaskFor means all
        // columns are read.
        return SameMask(seek.ColumnMask, mask) ? null : mask;
    }

    /// <summary>Every expression the select list, GROUP BY, HAVING and ORDER BY above a seek evaluate.</summary>
    private static IEnumerable<BoundExpression> ExpressionsAboveSeek(
        BoundSelect select,
        IReadOnlyList<BoundSortKey> orderBy)
    {
        foreach (var output in select.Outputs)
        {
            yield return output.Value;
        }

        foreach (var expression in select.GroupBy ?? [])
        {
            yield return expression;
        }

        if (select.Having is { } having)
        {
            yield return having;
        }

        foreach (var key in orderBy ?? [])
        {
            if (key.Value is { } expression)
            {
                yield return expression;
            }
        }
    }

    private static bool SameMask(bool[]? left, bool[]? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        // A null mask means every column and never equals a non-null array. Arrays of different
        // lengths also differ.
        if (left is null || right is null || left.Length != right.Length)
        {
            return left is null && right is null;
        }

        for (var position = 0; position < left.Length; position++)
        {
            if (left[position] != right[position])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The residual without the conjuncts that are safely typed equalities on a path the seek's key
    /// covers, or null when none remain. Recomputing such an equality above the seek cannot reject
    /// a row the seek returned, so re-evaluating it is pure cost.
    /// </summary>
    private BoundExpression? DropSafeSeekCoveredEqualities(
        BoundExpression? residual,
        IndexSeekOperator seek,
        CatalogTable table,
        ExpressionEvaluator evaluator)
    {
        var covered = new HashSet<PathId>();
        // Only the key prefix the seek actually binds counts. The bound on Paths.Count keeps a
        // KeyLength larger than the index from overrunning.
        for (var position = 0; position < seek.KeyLength && position < seek.Index.Paths.Count; position++)
        {
            covered.Add(seek.Index.Paths[position]);
        }

        // With no covered path nothing can be dropped, so the residual is returned as it was.
        if (covered.Count == 0)
        {
            return residual;
        }

        BoundExpression? kept = null;
        foreach (var conjunct in Optimization.EquijoinKeys.Conjuncts(residual))
        {
            if (!IsSafeTypedSeekEquality(conjunct, covered, table, evaluator))
            {
                // The kept conjuncts are rebuilt as a left-deep AND chain in their original order.
                // Null results when every conjunct was dropped.
                kept = kept is null ? conjunct : new BoundBinary(kept.Span, kept.Type, BinaryOperator.And, kept, conjunct);
            }
        }

        return kept;
    }

    /// <summary>
    /// An equality <c>column = literal</c> without conversions, on a path in <paramref name="covered"/>.
    /// </summary>
    /// <remarks>String and enum paths never qualify.</remarks>
    private bool IsSafeTypedSeekEquality(
        BoundExpression conjunct,
        HashSet<PathId> covered,
        CatalogTable table,
        ExpressionEvaluator evaluator)
    {
        // Any conversion disqualifies the conjunct, implicit ones included. This check comes
        // before the shape test so a converted equality is never dropped.
        if (ContainsConversion(conjunct))
        {
            return false;
        }

        if (conjunct is not BoundBinary { Operator: BinaryOperator.Equal } equality)
        {
            return false;
        }

        SeekTarget? target = null;
        if (SeekPath(equality.Left, table) is { } left &&
            IsRowIndependent(equality.Right))
        {
            target = left;
        }
        else if (SeekPath(equality.Right, table) is { } right &&
                 IsRowIndependent(equality.Left))
        {
            target = right;
        }

        // The equality must be on a path in the bound key prefix. An equality on a later index
        // path is kept.
        if (target is not { } seek || !covered.Contains(seek.Path))
        {
            return false;
        }

        // String and enum paths are always kept in the residual, whatever the literal.
        switch (seek.Type.Kind)
        {
            case SqlTypeKind.String:
            // case SqlTypeKind.Enum: (another version's kind; none of the current kinds is an enum)
                return false;
        }

        // Only the first equality term decides. The conjunct also qualifies only when its literal
        // evaluates and converts to a non-null value, so `x = NULL` stays in the residual.
        foreach (var (path, _, _) in EqualityTerms(conjunct, table, evaluator))
        {
            return path == seek.Path;
        }

        return false;
    }

    /// <summary>Whether a conversion appears anywhere in the expression.</summary>
    private static bool ContainsConversion(BoundExpression expression)
    {
        foreach (var node in BoundTree.DescendantsAndSelf(expression))
        {
            if (node is BoundConversion)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The equality comparisons on a pinned path of <paramref name="table"/> in
    /// <paramref name="predicate"/>, with the literal side already projected to the path's column
    /// type.
    /// </summary>
    private IEnumerable<(PathId Path, ElvitiaValue Value, BoundExpression LiteralSide)>
        EqualityTerms(BoundExpression predicate, CatalogTable table, ExpressionEvaluator evaluator)
    {
        if (predicate is BoundBinary { Operator: BinaryOperator.And } conjunction)
        {
            foreach (var term in EqualityTerms(conjunction.Left, table, evaluator))
            {
                yield return term;
            }

            foreach (var term in EqualityTerms(conjunction.Right, table, evaluator))
            {
                yield return term;
            }

            yield break;
        }

        if (predicate is not BoundBinary { Operator: BinaryOperator.Equal } binary)
        {
            yield break;
        }

        // Same shape as RangeTerms: AND only, one term per equality, path on the left preferred.
        if (SeekPath(binary.Left, table) is { } left)
        {
            if (TrySeekValue(binary.Right, left.Type, evaluator, out var value, out var side))
            {
                yield return (left.Path, value, side);
                yield break;
            }
        }

        if (SeekPath(binary.Right, table) is { } right)
        {
            if (TrySeekValue(binary.Left, right.Type, evaluator, out var value, out var side))
            {
                yield return (right.Path, value, side);
            }
        }
    }

    /// <summary>The join conditions of a from-item tree, at any depth.</summary>
    private static IEnumerable<BoundExpression> JoinConditionsIn(BoundFromItem item)
    {
        if (item is not BoundJoin join)
        {
            yield break;
        }

        // Pre-order: a join's own condition comes before the conditions nested in its operands.
        if (join.Condition is { } condition)
        {
            yield return condition;
        }

        foreach (var inner in JoinConditionsIn(join.Left))
        {
            yield return inner;
        }

        foreach (var inner in JoinConditionsIn(join.Right))
        {
            yield return inner;
        }
    }

    /// <summary>
    /// The column names a select reads, per source, directly or through a pinned extraction, or
    /// null when the select holds a subquery.
    /// </summary>
    private static Dictionary<int, HashSet<string>>? ReadColumns(
        BoundSelect select,
        IReadOnlyList<BoundSortKey> orderBy)
    {
        // Sources without a table, such as derived ones, are left out of the map, so their pinned
        // extractions mark nothing.
        var reachableByIndex = new Dictionary<int, CatalogTable>();
        foreach (var source in select.Sources)
        {
            if (source.Table is { } sourceTable)
            {
                reachableByIndex[source.Index] = sourceTable;
            }
        }

        var read = new Dictionary<int, HashSet<string>>();
        foreach (var expression in Expressions(select, orderBy))
        {
            foreach (var node in BoundTree.DescendantsAndSelf(expression))
            {
                switch (node)
                {
                    // A subquery makes the column set unknown here. The null it returns makes
                    // MaskFor keep every column.
                    case BoundSubquery:
                        return null;

                    case BoundColumn column:
                        MarkRead(read, column.SourceIndex, column.Column.Name);
                        break;

                    // The document column under the extraction is also visited as a descendant and
                    // marked. MaskFor keeps the document column in any case.
                    case BoundJsonAccess { PinnedPath: { } path } access
                        when access.Source is BoundColumn { SourceIndex: var source } &&
                             reachableByIndex.TryGetValue(source, out var sourceTable) &&
                             Pinning(sourceTable, path) is { } pinned:
                        MarkRead(read, source, pinned.Name);
                        break;
                }
            }
        }

        return read;
    }

    /// <summary>
    /// The column mask a leaf scan of <paramref name="source"/> needs for <paramref name="readColumns"/>,
    /// or null when <paramref name="readColumns"/> is null or no column is left out. The document
    /// column is always kept.
    /// </summary>
    private static bool[]? MaskFor(
        CatalogTable table,
        int source,
        IReadOnlyDictionary<int, HashSet<string>>? readColumns)
    {
        if (readColumns is null)
        {
            return null;
        }

        // A source missing from the map reads no named column, so only the document column stays
        // in its mask.
        readColumns.TryGetValue(source, out var read);
        var mask = new bool[table.Columns.Count];
        var all = true;
        for (var position = 0; position < table.Columns.Count; position++)
        {
            var column = table.Columns[position];
            mask[position] = ReferenceEquals(column, table.DocumentColumn) ||
                             read is not null && read.Contains(column.Name);
            all &= mask[position];
        }

        // Null means no column is left out, so the caller keeps the full scan.
        return all ? null : mask;
    }

    /// <summary>
    /// The sources whose document column a select reads other than as the source of a pinned
    /// extraction in <see cref="JsonAccessMode.Scalar"/> mode, or null when the select holds a subquery.
    /// </summary>
    private static HashSet<int>? DocumentSources(
        BoundSelect select,
        IReadOnlyList<BoundSortKey> orderBy)
    {
        var reachableByIndex = new Dictionary<int, CatalogTable>();
        foreach (var source in select.Sources)
        {
            if (source.Table is { } sourceTable)
            {
                reachableByIndex[source.Index] = sourceTable;
            }
        }

        var materialised = new HashSet<int>();
        // Matched by reference, so only the exact column node under a qualifying extraction is
        // exempted. An equal node elsewhere is not.
        var viaRewrite = new HashSet<BoundExpression>(ReferenceEqualityComparer.Instance);
        foreach (var expression in Expressions(select, orderBy))
        {
            foreach (var node in BoundTree.DescendantsAndSelf(expression))
            {
                switch (node)
                {
                    case BoundSubquery:
                        return null;

                    case BoundJsonAccess { Mode: JsonAccessMode.Scalar, PinnedPath: { } path } access
                        when access.Source is BoundColumn { SourceIndex: var source } &&
                             reachableByIndex.TryGetValue(source, out var sourceTable) &&
                             Pinning(sourceTable, path) is not null:
                        viaRewrite.Add(access.Source);
                        break;
                }
            }
        }

        // A second pass keeps the result independent of the order in which an extraction and its
        // source column are visited.
        foreach (var expression in Expressions(select, orderBy))
        {
            foreach (var node in BoundTree.DescendantsAndSelf(expression))
            {
                // Any other read of the document column, including under a non-Xml extraction,
                // requires the document for that source.
                if (node is BoundColumn column &&
                    !viaRewrite.Contains(column) &&
                    reachableByIndex.TryGetValue(column.SourceIndex, out var sourceTable) &&
                    ReferenceEquals(column.Column, sourceTable.DocumentColumn))
                {
                    materialised.Add(column.SourceIndex);
                }
            }
        }

        return materialised;
    }

    /// <summary>Every expression a select evaluates.</summary>
    private static IEnumerable<BoundExpression> Expressions(
        BoundSelect select,
        IReadOnlyList<BoundSortKey> orderBy)
    {
        foreach (var output in select.Outputs)
        {
            yield return output.Value;
        }

        // Shred documents and join conditions are evaluated too, so they count as reads.
        // Conditions come both from the select's list and from the from-item tree.
        foreach (var shape in select.Sources)
        {
            if (shape.Shred is { } shred)
            {
                yield return shred.Document;
            }
        }

        foreach (var joinCondition in select.JoinConditions)
        {
            yield return joinCondition;
        }

        if (select.From is { } from)
        {
            foreach (var joinCondition in JoinConditionsIn(from))
            {
                yield return joinCondition;
            }
        }

        if (select.Where is { } where)
        {
            yield return where;
        }

        // Null GROUP BY and ORDER BY lists are treated as empty.
        foreach (var key in select.GroupBy ?? [])
        {
            yield return key;
        }

        if (select.Having is { } having)
        {
            yield return having;
        }

        if (select.Top is { } top)
        {
            yield return top;
        }

        foreach (var key in orderBy ?? [])
        {
            if (key.Value is { } value)
            {
                yield return value;
            }
        }
    }
}
