/*
 * Supports the query engine in three ways: it runs the bodies of multi-statement table-valued
 * functions, estimates row and distinct counts for planning, and caps operator plans with TOP and
 * OFFSET/FETCH. A function body is run statement by statement and builds up the return table in
 * one shared row list. Variable values are kept in a local dictionary and in the evaluator's
 * parameter bag at the same time, so later expressions can read earlier assignments. Limit values
 * come from integer literals or from parameters, looked up with or without a leading '@'.
 */
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Udf;
using AlnoVio.Values;
using System.Collections.Immutable;
using AlnoVio.Execution.Optimization;

namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
    /// <summary>
    /// One shared empty column list and one shared empty row list for results that carry no data.
    /// </summary>
    private static readonly IReadOnlyList<string> NoColumns = Array.Empty<string>();

    private static readonly IReadOnlyList<Row> NoRows = Array.Empty<Row>();

    /// <summary>
    /// Prebuilt results that report zero or one affected row, with no columns and no rows.
    /// </summary>
    private static readonly QueryResult ZeroRowsAffected = new(NoColumns, NoRows, 0, null);

    private static readonly QueryResult OneRowAffected = new(NoColumns, NoRows, 1, null);

    /// <summary>
    /// A single static instance shared by every caller, so anything added to it would be seen by
    /// all of them.
    /// </summary>
    private static readonly Dictionary<(int Index, string Alias), int> EmptyLayout = [];

    /// <summary>
    /// Scans the array in order with == and returns the first match, or -1 if there is none; for
    /// [a, b, a] and a, it returns 0.
    /// </summary>
    internal static int IndexOfPath(PathId[] paths, PathId path)
    {
        for (var i = 0; i < paths.Length; i++)
            if (paths[i] == path) return i;
        return -1;
    }
    /// <summary>
    /// Walks a bound command tree and maps each SELECT source index to its alias, recursing into
    /// nested queries. A later source with the same index overwrites an earlier one. Command kinds
    /// not handled here add nothing.
    /// </summary>
    internal static void CollectAliases(BoundCommand command, Dictionary<int, string> into)
    {
        switch (command)
        {
            case BoundSelect select:
                foreach (var source in select.Sources)
                {
                    into[source.Index] = source.Alias;
                    CollectAliases(source.Query, into);
                }
                break;
            case BoundInsert insert:
                CollectAliases(insert.Query, into);
                break;
            case BoundUpdate update:
                CollectAliases(update.Rows, into);
                break;
            case BoundDelete delete:
                CollectAliases(delete.Rows, into);
                break;
            case BoundSetOperation set:
                CollectAliases(set.Left, into);
                CollectAliases(set.Right, into);
                break;
        }
    }

    /// <summary>
    /// Creates the set for a source on first use, with ordinal (case-sensitive) comparison; adding
    /// the same column twice has no effect.
    /// </summary>
    internal static void NoteColumn(Dictionary<int, HashSet<string>> into, int sourceIndex, string column)
    {
        if (!into.TryGetValue(sourceIndex, out var columns))
            into[sourceIndex] = columns = new HashSet<string>(StringComparer.Ordinal);
        columns.Add(column);
    }

    /// <summary>
    /// Behaves the same as NoteColumn: an ordinal set is created per source on first use and
    /// duplicates are ignored.
    /// </summary>
    internal static void NoteSourceColumn(Dictionary<int, HashSet<string>> into, int source, string column)
    {
        if (!into.TryGetValue(source, out var columns))
            into[source] = columns = new HashSet<string>(StringComparer.Ordinal);
        columns.Add(column);
    }

    /// <summary>
    /// Runs statements in order and returns a TvfFlow: Fallthrough when the list ends, or Returned,
    /// Break or Continue when one of those stops it early. Nested IF and WHILE bodies call this
    /// method again with the same parameters, types and rows, so changes made inside them persist.
    /// insideLoop decides whether BREAK and CONTINUE are allowed.
    /// </summary>
    private TvfFlow RunMultiStatementTvfStatements(
        CatalogFunction function,
        IReadOnlyList<Statement> statements,
        string returnVar,
        IReadOnlyList<CatalogColumn> columns,
        List<Row> rows,
        Dictionary<string, ElvitiaValue> parameters,
        Dictionary<string, SqlType> types,
        ExpressionEvaluator evaluator,
        ElvitiaTransaction? transaction,
        bool insideLoop)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case DeclareStatement declare:
                    foreach (var variable in declare.Variables)
                    {
                        var type = TypeSystem.Resolve(variable.Type, true);
                        types[variable.Name] = type;
                        // A declared variable is NULL unless it has a
                        // DEFAULT, and evaluating that default may read
                        // a variable declared above it.
                        parameters[variable.Name] = variable.Default is null
                            ? ElvitiaValue.Null
                            : evaluator.Evaluate(BindTvfExpression(variable.Default, type, types),
                                Row.Empty);
                        // Copied into the evaluator's bag so that later expressions can read the
                        // variable.
                        evaluator.Parameters[variable.Name] = parameters[variable.Name];
                    }
                    break;
                case AssignmentStatement assignment:
                    // Only names already present in types can be assigned; an undeclared name
                    // throws.
                    if (!types.TryGetValue(assignment.Target, out var target))
                        throw new InvalidOperationException(
                            $"there is no variable called '{assignment.Target}' in function " +
                            $"'{function.QualifiedName}'");
                    // The value is bound against the variable's declared type, so it is converted
                    // or rejected before it is stored.
                    var value = evaluator.Evaluate(
                        BindTvfExpression(assignment.Value, target, types), Row.Empty);
                    parameters[assignment.Target] = value;
                    evaluator.Parameters[assignment.Target] = value;
                    break;
                case ReturnStatement:
                    // RETURN stops at once; rows inserted before it stay in the return table.
                    return TvfFlow.Returned;
                case BreakStatement:
                    if (!insideLoop)
                        throw new InvalidOperationException(
                            $"function '{function.QualifiedName}' used BREAK outside a WHILE");
                    return TvfFlow.Break;
                case ContinueStatement:
                    if (!insideLoop)
                        throw new InvalidOperationException(
                            $"function '{function.QualifiedName}' used CONTINUE outside a WHILE");
                    return TvfFlow.Continue;
                case IfStatement branch:
                {
                    // Then is taken only when IsTrue holds; otherwise Else is taken, and a missing
                    // Else does nothing.
                    var taken = ExpressionEvaluator.IsTrue(evaluator.Evaluate(
                        BindTvfCondition(branch.Condition, types), Row.Empty))
                        ? branch.Then : branch.Else;
                    if (taken is null) break;
                    var flow = RunMultiStatementTvfStatements(function, taken, returnVar,
                        columns, rows, parameters, types, evaluator, transaction, insideLoop);
                    // Passes RETURN, BREAK or CONTINUE upward, so a BREAK inside an IF inside a
                    // WHILE still ends the loop.
                    if (flow != TvfFlow.Fallthrough) return flow;
                    break;
                }
                case WhileStatement loop:
                {
                    // The condition is bound and evaluated again before every pass, so it sees
                    // assignments made in the body.
                    while (ExpressionEvaluator.IsTrue(evaluator.Evaluate(
                        BindTvfCondition(loop.Condition, types), Row.Empty)))
                    {
                        var flow = RunMultiStatementTvfStatements(function, loop.Body, returnVar,
                            columns, rows, parameters, types, evaluator, transaction, true);
                        // RETURN inside a loop ends the whole function, not just the loop.
                        if (flow == TvfFlow.Returned) return flow;
                        // Break leaves the loop; Continue starts another pass.
                        if (flow == TvfFlow.Break) break;
                    }
                    break;
                }
                case InsertStatement insert:
                    AppendReturnTableInsert(function, insert, returnVar, columns, rows,
                        parameters, types, evaluator, transaction);
                    break;
                default:
                    // Any other statement kind stops the function with an error.
                    throw new InvalidOperationException(
                        $"function '{function.QualifiedName}' cannot run {statement.GetType().Name} " +
                        "in a multi-statement TVF body");
            }
        }
        return TvfFlow.Fallthrough;
    }

    // The INSERT a multi-statement TVF performs into its return table,
    // written either as VALUES rows or as a query.
    private void AppendReturnTableInsert(
        CatalogFunction function,
        InsertStatement insert,
        string returnVar,
        IReadOnlyList<CatalogColumn> columns,
        List<Row> rows,
        Dictionary<string, ElvitiaValue> parameters,
        Dictionary<string, SqlType> types,
        ExpressionEvaluator evaluator,
        ElvitiaTransaction? transaction)
    {
        // The target must be a one-part name equal to the return variable, ignoring case.
        if (insert.Target.Parts.Count != 1 ||
            !string.Equals(insert.Target.Name.Value, returnVar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"function '{function.QualifiedName}' may only INSERT into {returnVar}, " +
                $"not '{insert.Target}'");
        }
        switch (insert.Source)
        {
            case ValuesInsertSource valuesSource:
                foreach (var values in valuesSource.Rows)
                {
                    // Each VALUES row must supply exactly one value per return column.
                    if (values.Count != columns.Count)
                        throw new InvalidOperationException(
                            $"INSERT into {returnVar} supplies {values.Count} value(s) and the " +
                            $"return table has {columns.Count} column(s)");
                    var cells = new ElvitiaValue[columns.Count];
                    for (var i = 0; i < columns.Count; i++)
                        cells[i] = evaluator.Evaluate(
                            BindTvfExpression(values[i], columns[i].Type, types), Row.Empty);
                    rows.Add(new Row(cells));
                }
                break;
            case QueryInsertSource querySource:
            {
                // The query is written back to SQL and run through Execute with the current
                // transaction, parameters and types, so it can read the function's variables.
                var sql = SqlWriter.Write(new SelectStatement(default, querySource.Query, null, null, null));
                var queryResult = Execute(sql, transaction, parameters, types);
                foreach (var produced in queryResult.Rows)
                {
                    // Each produced row must match the column count, and its values are copied
                    // without conversion to the column types.
                    if (produced.Length != columns.Count)
                        throw new InvalidOperationException(
                            $"INSERT into {returnVar} produced {produced.Length} column(s) and the " +
                            $"return table has {columns.Count}");
                    var cells = new ElvitiaValue[columns.Count];
                    for (var i = 0; i < columns.Count; i++)
                        cells[i] = produced[i];
                    rows.Add(new Row(cells));
                }
                break;
            }
            default:
                throw new InvalidOperationException(
                    $"function '{function.QualifiedName}' cannot INSERT from " +
                    $"{insert.Source.GetType().Name}");
        }
    }

    private BoundExpression BindTvfExpression(
        Expression expression,
        SqlType target,
        IReadOnlyDictionary<string, SqlType> types)
    {
        // The binder works over the expression's SQL text, with the declared types, so that
        // variable references resolve.
        var binder = new Binder(_catalog, SqlWriter.Write(expression), declaredParameters: types);
        var bound = binder.BindExpressionPublic(expression);
        // The first diagnostic becomes the message, and the full list travels with the exception.
        if (binder.Diagnostics.Count > 0)
            throw new ElvitiaQueryException(binder.Diagnostics[0].Message, binder.Diagnostics);
        // If coercion is Impossible, an error is raised. If it is Identity, the bound expression
        // is returned unchanged. In any other case the expression is wrapped in a BoundConversion
        // to the target type.
        if (TypeSystem.Coerce(bound.Type, target) == CoercionResult.Impossible)
            throw new InvalidOperationException($"{bound.Type} cannot be stored as {target}");
        return TypeSystem.Coerce(bound.Type, target) == CoercionResult.Identity
            ? bound
            : new BoundConversion(bound.Span, target, bound, true, false);
    }

    private BoundExpression BindTvfCondition(
        Expression expression,
        IReadOnlyDictionary<string, SqlType> types)
    {
        // Binds the expression the same way as BindTvfExpression but applies no target type, so
        // the condition keeps its own type.
        var binder = new Binder(_catalog, SqlWriter.Write(expression), declaredParameters: types);
        var bound = binder.BindExpressionPublic(expression);
        if (binder.Diagnostics.Count > 0)
            throw new ElvitiaQueryException(binder.Diagnostics[0].Message, binder.Diagnostics);
        return bound;
    }

    /// <summary>
    /// Returns 0 when there are no statistics or the source is not a table, and the plain estimate
    /// when the source has no filter. Otherwise it returns rows times selectivity, rounded up, with
    /// a minimum of 1. For example, 1000 rows at 0.0025 gives 2.5, which becomes 3, and a
    /// selectivity of 0 gives 1.
    /// </summary>
    private long RowsOf(BoundSource source, IReadOnlyDictionary<int, BoundExpression> filters)
    {
        if (Statistics is null || source.Table is not { } table) return 0;
        var stats = Statistics(table);
        var rows = stats.EstimatedRows;
        if (!filters.TryGetValue(source.Index, out var filter)) return rows;
        return Math.Max(1, (long)Math.Ceiling(
            rows * Optimization.Selectivity.Of(filter, table, rows, stats)));
    }

    /// <summary>
    /// Returns null when there are no statistics or no table. If a unique single-column index is on
    /// this column (names compared ignoring case), every row is distinct and the row estimate is
    /// used, with a minimum of 1. Otherwise the per-path statistic is used.
    /// </summary>
    private long? DistinctOf(BoundSource source, BoundColumn column)
    {
        if (Statistics is null || source.Table is not { } table) return null;
        var stats = Statistics(table);
        if (!table.Indexes.Any(index => index.IsUnique && index.Columns.Count == 1 &&
            string.Equals(index.Columns[0].Column, column.Column.Name, StringComparison.OrdinalIgnoreCase)))
            return stats.DistinctOf(column.Column.Path);
        return Math.Max(1, stats.EstimatedRows);
    }

    /// <summary>
    /// Only an equality between two columns counts as an equijoin; the result is null if either
    /// side has no estimate.
    /// </summary>
    private (long Left, long Right)? EquijoinKeys(BoundExpression condition, BoundJoin join)
    {
        if (condition is not BoundBinary { Operator: BinaryOperator.Equal,
            Left: BoundColumn left, Right: BoundColumn right }) return null;
        var a = DistinctOf(left, join);
        var b = DistinctOf(right, join);
        return a is not null && b is not null ? (a.Value, b.Value) : null;
    }

    /// <summary>
    /// Finds the column's source among the join's sources by index, then applies the same
    /// unique-index rule as the overload that takes a source.
    /// </summary>
    private long? DistinctOf(BoundColumn column, BoundJoin join)
    {
        var source = join.Sources.FirstOrDefault(candidate => candidate.Index == column.SourceIndex);
        if (source?.Table is not { } table || Statistics is null) return null;
        var stats = Statistics(table);
        if (!table.Indexes.Any(index => index.IsUnique && index.Columns.Count == 1 &&
            string.Equals(index.Columns[0].Column, column.Column.Name, StringComparison.OrdinalIgnoreCase)))
            return stats.DistinctOf(column.Column.Path);
        return Math.Max(1, stats.EstimatedRows);
    }

    // Bound the operator tree with the query's TOP and OFFSET/FETCH.
    private QueryOperator PlanLimit(QueryOperator plan, BoundQuery query, SelectStatement? statement)
    {
        // Without TOP there is no cap, which is represented by long.MaxValue.
        var top = query is BoundSelect { Top: { } topExpression }
            ? Constant(topExpression)
            : long.MaxValue;
        long fetch;
        long offset;
        // OFFSET or FETCH on the bound query takes priority; only when both are absent are they
        // read from the syntax statement.
        if (query is BoundSelect { Offset: not null } or BoundSelect { Fetch: not null })
        {
            var bound = (BoundSelect)query;
            fetch = bound.Fetch is null ? long.MaxValue : Constant(bound.Fetch);
            offset = bound.Offset is null ? 0 : Constant(bound.Offset);
        }
        else
        {
            fetch = statement?.Fetch is null ? long.MaxValue : ConstantFromSyntax(statement.Fetch);
            offset = statement?.Offset is null ? 0 : ConstantFromSyntax(statement.Offset);
        }
        // The tighter of TOP and FETCH wins; TOP 10 with FETCH 5 takes 5. With no cap and no
        // offset, the plan is returned unchanged.
        var take = Math.Min(top, fetch);
        if (take == long.MaxValue && offset == 0) return plan;
        // TOP or FETCH with nothing skipped: cap the sort itself
        // instead of sorting everything to discard most of it.
        if (offset == 0 && take > 0 && take <= int.MaxValue)
        {
            if (plan is SortOperator bare && !bare.Top.HasValue)
                return new SortOperator(bare.Inputs[0], bare.Keys, bare.Evaluator, take, bare.Projection);
            // A projection directly above an uncapped sort is rebuilt so that the cap goes inside,
            // on the sort.
            if (plan is ProjectOperator { Inputs: [SortOperator { Top: null } sort] } windowed)
                return new ProjectOperator(new SortOperator(sort.Inputs[0], sort.Keys, sort.Evaluator, take, sort.Projection),
                    windowed.Outputs, windowed.Evaluator);
        }
        // All other cases, including take 0 and any offset, get a LimitOperator; OFFSET 20 FETCH
        // 10 becomes skip 20, take 10.
        return new LimitOperator(plan, take, offset);
    }

    /// <summary>
    /// Only Int64 literals and parameters that hold whole numbers are accepted; anything else
    /// throws.
    /// </summary>
    private long Constant(BoundExpression expression) => expression switch
    {
        BoundLiteral { Value: { TypeCode: ElvitiaTypeCode.Int64 } literal } => literal.AsInt64,
        BoundParameter parameter when TryIntegralParameter(parameter.Name, out var value) => value,
        _ => throw new ElvitiaQueryException("TOP must be a whole number")
    };

    /// <summary>
    /// The same rule as Constant, applied to unbound syntax from the statement.
    /// </summary>
    private long ConstantFromSyntax(Expression expression) => expression switch
    {
        LiteralExpression { Value.TypeCode: ElvitiaTypeCode.Int64, Value: var literal } => literal.AsInt64,
        ParameterExpression parameter when TryIntegralParameter(parameter.Name, out var value) => value,
        _ => throw new ElvitiaQueryException("OFFSET and FETCH must be whole numbers")
    };

    /// <summary>
    /// Scoped parameters are used when they are set, otherwise the engine's Parameters. NULL fails.
    /// A Double counts only if it is whole and in range, so 5.0 gives 5 and 5.5 fails. Any other
    /// type code fails.
    /// </summary>
    private bool TryIntegralParameter(string name, out long value)
    {
        value = 0;
        if (!TryGetParameter(_scopedParameters ?? Parameters, name, out var parameter)) return false;
        if (parameter.TypeCode == ElvitiaTypeCode.Null) return false;
        if (parameter.TypeCode == ElvitiaTypeCode.Int64)
        {
            value = parameter.AsInt64;
            return true;
        }
        if (parameter.TypeCode == ElvitiaTypeCode.Double)
        {
            var real = parameter.AsDouble;
            if (real is >= long.MinValue and <= long.MaxValue && Math.Truncate(real) == real)
            {
                value = (long)real;
                return true;
            }
        }
        return false;
    }

    private static bool TryGetParameter(
        IReadOnlyDictionary<string, ElvitiaValue> bag,
        string name,
        out ElvitiaValue value)
    {
        // Lookup is exact-first; then try the alternate form
        // (with or without the leading '@').
        if (bag.TryGetValue(name, out value)) return true;
        // A lookup for "@top" also finds "top", and a lookup for "top" also finds "@top".
        if (name.StartsWith('@') && bag.TryGetValue(name[1..], out value)) return true;
        if (!name.StartsWith('@') && bag.TryGetValue("@" + name, out value)) return true;
        // On failure the out value is reset to default, since the earlier lookups may have written
        // to it.
        value = default;
        return false;
    }

    private readonly partial record struct CachedPlan(
        Statement Statement,
        BoundStatement Bound,
        BoundStatement Optimized,
        bool Explaining,
        long SchemaVersion);
}
