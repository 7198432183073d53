using System.Collections.Immutable;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Resolves names and decides types against a document catalog, producing a
/// tree the planner can plan from without parsing another property name.
/// </summary>
/// <remarks>
/// <para>
/// Binding collects every independent diagnostic in one pass, and a statement
/// that produced any has no <see cref="BoundStatement.Command"/> — an error
/// response is all the client will ever get, so a command half-built around a
/// misspelled table would be a fast way to say nothing useful.
/// </para>
/// <para>
/// Instances are not thread-safe and are stateful per statement, so create one
/// per statement. The catalog they are constructed over may be shared.
/// </para>
/// </remarks>
// One class, several partial files: binding walks one token stream with one
// scope stack, and splitting that across types would mean plumbing a shared
// context through instead of a partial walk.
public sealed partial class Binder
{
    private readonly SqlCatalog _catalog;
    private readonly string _source;
    private int _lateralDepth;
    private int _nextSourceIndex;
    private CatalogTable? _writeTarget;
    private BoundSource? _writeTargetSource;
    private SourceSpan _writeTargetSpan;
    private IReadOnlyDictionary<string, BoundExpression>? _inlineParameters;
    private List<BoundSortKey>? _orderBy;
    private ViewGuard? _viewGuard;
    private Ast.Expression? _viewFilter;
    private IReadOnlyList<(string, string)>? _viewColumns;
    private string? _viewName;
    private CatalogObject? _viewObject;
    private ViewGuard? _viewGuardFor;
    private const string OpenJsonName = "OPENJSON";
    private bool _withIsRecursive;
    private readonly List<SqlDiagnostic> _diagnostics = new();
    private readonly List<RequiredPrivilege> _required = new();
    /// <summary>
    /// The root scope has no parent, which is where the outward walk in ColumnsInScope stops.
    /// </summary>
    private Scope _scope = new(null);
    private readonly HashSet<int> _readSources = new();
    // Functions being expanded right now, so a function whose expansion
    // re-enters itself can be caught the same way a view can.
    private readonly List<CatalogFunction> _expandingFunctions = new();
    private readonly List<CatalogView> _expanding = new();
    private readonly Dictionary<string, (int Number, CommonTableExpression Definition)> _ctes =
        new(SqlKeywords.AsciiIgnoreCaseComparer.Instance);

    // Recursive common table expressions whose bodies are being bound, and
    // the working-table columns each one's self-reference reads.
    private readonly HashSet<string> _bindingRecursiveBody =
        new(SqlKeywords.AsciiIgnoreCaseComparer.Instance);
    private readonly Dictionary<string, IReadOnlyList<CatalogColumn>> _recursiveWorkingColumns =
        new(SqlKeywords.AsciiIgnoreCaseComparer.Instance);

    // Common table expressions numbered at or past this are not yet visible.
    private int _cteHorizon = int.MaxValue;

    public Binder(
        SqlCatalog catalog,
        string source,
        IReadOnlyList<SqlType>? autoParameters = null,
        IReadOnlyDictionary<string, SqlType>? declaredParameters = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(source);

        _catalog = catalog;
        _source = source;
        _autoParameters = autoParameters;
        _declaredParameters = declaredParameters;
    }

    /// <summary>
    /// The types of the literal parameters built for a source that declared
    /// none, by position.
    /// </summary>
    private readonly IReadOnlyList<SqlType>? _autoParameters;

    /// <summary>
    /// The declared parameters of the source being bound, so a query's
    /// parameter list does not have to spell a name twice.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SqlType>? _declaredParameters;

    /// <summary>
    /// Which type a name with the auto-parameter prefix stands for, when the
    /// names were given rather than built here.
    /// </summary>
    /// <remarks>
    /// The number after the prefix is the parameter's position, so the right
    /// type comes back by position.
    /// </remarks>
    private SqlType? AutoParameterType(string name)
    {
        // The prefix match is ordinal, so it is case-sensitive. NumberStyles.None rejects signs
        // and whitespace, and an out-of-range number fails to parse: "@_p0" gives index 0, while
        // "@_p", "@_p-1" and "@_p+1" give null.
        if (_autoParameters is null || !name.StartsWith("@_p", StringComparison.Ordinal))
            return null;

        if (!int.TryParse(
                name.AsSpan("@_p".Length),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var index) ||
            index >= _autoParameters.Count)
        {
            // An index at or past the list's count also gives null instead of throwing.
            return null;
        }

        return _autoParameters[index];
    }

    private SqlType? DeclaredParameterType(string name)
    {
        if (_declaredParameters is null
            || !_declaredParameters.TryGetValue(name, out var type))
        {
            return null;
        }

        return type;
    }

    public IReadOnlyList<SqlDiagnostic> Diagnostics => _diagnostics;

    /// <summary>
    /// Binds a SELECT statement. The outcome is never half-built: if any name
    /// failed to resolve, <see cref="BoundStatement.Command"/> is null and the
    /// diagnostics say why.
    /// </summary>
    public BoundStatement BindSelect(SelectStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);

        var query = BindQueryExpression(statement.Query);
        // Finish still runs, so the diagnostics and required privileges reach the caller without a
        // command.
        if (query is null)
            return Finish(command: null);

        // ORDER BY above a set operation may name only output columns, because
        // the arms are queries of their own and only the positions are shared;
        // BindOrderBy decides that and binds the keys.
        if (statement.OrderBy is not null)
            BindOrderBy(statement.OrderBy, query);

        return Finish(query);
    }

    /// <summary>
    /// Binds ORDER BY items against the query's output positions, where an
    /// INT literal names the ordinal, a bare name one whose output column it
    /// carries, and anything else an expression over the FROM list.
    /// </summary>
    private void BindOrderBy(
        IReadOnlyList<AlnoVio.Sql.Ast.OrderByItem> items, BoundQuery query)
    {
        var keys = new List<BoundSortKey>(items.Count);
        foreach (var item in items)
        {
            var descending = item.Direction == AlnoVio.Sql.Ast.SortDirection.Descending;
            // The ordinal or output-name form is tried first. A bare name that matches an output
            // therefore sorts by that output even if the FROM list also has a column of that name.
            var ordinal = OutputOrdinalOf(item.Value, query);
            if (ordinal >= 0)
            {
                keys.Add(new BoundSortKey(ordinal, null, descending));
                continue;
            }

            // Above a set operation the keys must be output ordinals: the arms
            // are independent queries, and only the positions are shared.
            if (query is not BoundSelect select)
            {
                Report(
                    SqlErrorCode.UnsupportedSyntax,
                    item.Span,
                    "an ORDER BY over a set operation must name an output column or its position — the arms are " +
                    "different queries and only the positions are shared");
                continue;
            }
            // DISTINCT merges rows that agree on their outputs, so anything not
            // selected may differ between the rows merged into one.
            if (select.IsDistinct)
            {
                Report(
                    SqlErrorCode.UnsupportedSyntax,
                    item.Span,
                    "an ORDER BY under DISTINCT must name an output column, because rows that collapse into one can " +
                    "disagree about anything not selected");
                continue;
            }

            var expression = BindExpression(item.Value);
            // Above a grouped query this is the same rule a projected column
            // answers to: one value per group needs an aggregate or a key.
            if (select.GroupBy is not null || select.Having is not null
                || select.Outputs.Any(output => BoundTree.ContainsAggregate(output.Value)))
            {
                RequireGroupedOrAggregated(expression, select.GroupBy ?? Array.Empty<BoundExpression>(), "ORDER BY");
            }

            keys.Add(new BoundSortKey(-1, expression, descending));
        }
        // The keys are stored even when a diagnostic was reported. Finish hands them on either
        // way.
        _orderBy = keys;
    }

    /// <summary>An output ordinal the way ORDER BY can spell it, or -1.</summary>
    private static int OutputOrdinalOf(Ast.Expression value, BoundQuery query)
    {
        // Only an INT literal counts as a position, and it is 1-based: ORDER BY 2 gives ordinal 1.
        // Zero or a number past the output count gives -1, so the caller does not treat it as a
        // position.
        if (value is Ast.LiteralExpression { Value.TypeCode: ElvitiaTypeCode.Int64 } position)
        {
            var ordinal = (int)position.Value.AsInt64 - 1;
            return ordinal < 0 || ordinal >= query.Outputs.Count ? -1 : ordinal;
        }

        // A bare name, case-insensitively like the rest of the language. A
        // multi-part name or table qualifier cannot refer to an output alias,
        // so treat it as an expression and let normal binding diagnose it.
        if (value is Ast.ColumnReference { Name.Parts.Count: 1 } name)
        {
            for (var i = 0; i < query.Outputs.Count; i++)
            {
                // When two outputs share a name, the first one wins.
                if (SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(
                        query.Outputs[i].Name, name.Name.Name.Value))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>A non-null literal instant, the shape FOR SYSTEM_TIME accepts as a bound.</summary>
    private static bool IsConstantInstant(Ast.Expression start) => start switch
    {
        Ast.LiteralExpression literal => !literal.Value.IsNullLike,
        _ => false,
    };

    private BoundStatement Finish(BoundCommand? command)
    {
        // The command is dropped as soon as any diagnostic exists. The privileges, the catalog's
        // permissions version and the sort keys are returned regardless.
        return new BoundStatement(
            _diagnostics.Count == 0 ? command : null,
            [.. _required],
            _catalog.PermissionsVersion,
            [.. _diagnostics],
            _orderBy);
    }

    private BoundSelect BindQuery(AlnoVio.Sql.Ast.SelectQuery query)
    {
        // A query without FROM leaves this null, and its select list then has no sources to
        // resolve against.
        BoundFromItem? from = null;
        if (query.From is not null)
        {
            // FROM is bound before everything else because binding it fills CurrentSources, which
            // the select list, WHERE and star expansion resolve against. FROM a, b, c folds left
            // into Cross(Cross(a, b), c).
            foreach (var reference in query.From)
                from = CrossJoin(from, BindTableReference(reference));
        }

        var outputs = new List<BoundOutputColumn>();
        foreach (var element in query.Elements)
            BindSelectElement(element, outputs);

        var where = query.Where is null ? null : BindPredicate(query.Where, "WHERE");
        var having = query.Having is null ? null : BindPredicate(query.Having, "HAVING");
        IReadOnlyList<BoundExpression>? groupBy = null;
        if (query.GroupBy is not null)
        {
            groupBy = query.GroupBy.Select(BindExpression).ToList();
        }
        var top = query.Top is null ? null : BindExpression(query.Top);

        // Aggregation is a property of the whole shape: an aggregate beside a
        // column that no grouping names would need to fold a group's rows into
        // one value, and a bare one would be ambiguous about which row of that
        // group it came from.
        ValidateAggregation(outputs, groupBy, where, having);

        // The source and join-condition lists are copied here, so the BoundSelect keeps its own
        // snapshot of the scope's lists.
        return new BoundSelect(
            query.Span,
            [.. CurrentSources],
            outputs,
            [.. CurrentJoinConditions],
            where,
            groupBy,
            having,
            query.IsDistinct,
            top,
            from);
    }

    /// <summary>
    /// Joins comma-separated FROM items as a cross join, passing either side
    /// through when the other is absent or failed to bind.
    /// </summary>
    private static BoundFromItem? CrossJoin(BoundFromItem? left, BoundFromItem? right)
    {
        // When both sides are null, the result is null.
        if (left is null)
            return right;
        return right is null ? left : new BoundJoin(JoinKind.Cross, left, right, null);
    }

    private BoundFromItem? BindTableReference(Ast.TableReference reference)
    {
        // A FROM source naming the statement's own DML target reads that
        // scan's visible rows — this is consulted before catalog resolution,
        // so a table that is both updated and joined cannot have the two
        // spellings drift apart.
        if (reference is Ast.NamedTableReference named)
        {
            // This check runs before catalog resolution, and it reuses the existing BoundSource.
            // No new source index is allocated, so both spellings share one index.
            var target = _writeTargetSource;
            if (target is not null && NamesWriteTarget(named.Name))
                return new BoundFromSource(target);

            return BindNamedTable(named);
        }

        if (reference is Ast.JoinTableReference joined)
        {
            var left = BindTableReference(joined.Left);
            var right = BindTableReference(joined.Right);
            // Both sides are bound before this check, so errors from each side are reported. If
            // either side failed, the ON condition is never bound.
            if (left is null || right is null)
                return left ?? right;

            // The condition is bound before the join exists.
            BoundExpression? condition = null;
            // Both sides' sources are already in scope at this point, so the condition can name
            // columns from either side.
            if (joined.Condition is not null)
                condition = BindPredicate(joined.Condition, "ON");

            var join = new BoundJoin(
                joined.Kind,
                left,
                right,
                (joined.Kind is JoinKind.Inner or JoinKind.Cross) ? null : condition);

            // Inner and cross joins hand their ON condition to the query's
            // join conditions; outer joins keep theirs on the join, where it
            // decides which rows are null-extended.
            if (join.Condition is null && condition is not null)
                CurrentJoinConditions.Add(condition);

            // The sides are marked null-extended only after the ON condition has been bound.
            MarkNullExtended(joined.Kind, left, right);
            return join;
        }

        if (reference is Ast.PivotTableReference pivot)
            return BindPivot(pivot);
        if (reference is Ast.UnpivotTableReference unpivot)
            return BindUnpivot(unpivot);

        if (reference is ApplyTableReference apply)
        {
            // The left side is bound before the depth is raised, so it is not lateral itself.
            var left = BindTableReference(apply.Left);

            // The right side is bound one lateral level deeper, so what it
            // binds may correlate to the row on its left.
            _lateralDepth++;
            try
            {
                var right = BindTableReference(apply.Right);
                if (left is null || right is null)
                    return left ?? right;

                var kind = apply.IsOuter ? JoinKind.Left : JoinKind.Cross;
                // A lateral right side: it is evaluated once per surviving
                // left row, and OUTER APPLY null-extends it like a LEFT JOIN.
                var join = new BoundJoin(kind, left, right, null, IsApply: true);
                MarkNullExtended(kind, left, right);
                return join;
            }
            finally
            {
                // The depth is restored in finally, so a throw while binding the right side leaves
                // later references at the correct level.
                _lateralDepth--;
            }
        }

        if (reference is ParenthesizedTableReference parenthesized)
            return BindTableReference(parenthesized.Inner);

        // A derived table on an APPLY's right side correlates to the row on
        // its left.
        if (reference is DerivedTableReference derived)
            return BindDerivedTable(derived, _lateralDepth > 0);

        if (reference is FunctionTableReference function)
            return BindFunctionTable(function);

        // An unsupported reference returns null. Callers then pass the other side through, so
        // binding continues and other diagnostics still surface.
        Report(
            SqlErrorCode.UnsupportedSyntax,
            reference.Span,
            $"{reference.GetType().Name} is recognised but not bound yet");
        return null;
    }

    private void MarkNullExtended(JoinKind kind, BoundFromItem left, BoundFromItem right)
    {
        // A FULL join matches both conditions, so it marks the sources of both sides.
        if (kind is JoinKind.Left or JoinKind.Full)
        {
            foreach (var source in right.Sources)
                _scope.NullExtended.Add(source.Index);
        }

        if (kind is JoinKind.Right or JoinKind.Full)
        {
            foreach (var source in left.Sources)
                _scope.NullExtended.Add(source.Index);
        }
    }

    private IEnumerable<string> ColumnsInScope()
    {
        for (var scope = _scope; scope is not null; scope = scope.Parent)
        {
            foreach (var source in scope.Sources)
            {
                if (_viewGuard is { } guard && guard.SourceIndex == source.Index)
                {
                    // Only the columns the guarded view exposes.
                    foreach (var (name, _) in guard.Columns)
                        yield return name;
                    continue;
                }
                foreach (var column in source.Columns)
                    yield return column.Name;
            }
        }
    }

    private BoundFromItem? BindNamedTable(NamedTableReference named)
    {
        // Common table expressions sit under their own name: "cte" must be
        // introduced before any catalog resolution, because it is not a
        // database object at all.
        var cte = BindCte(named);
        // Because the CTE lookup runs first, a CTE shadows a catalog object with the same name.
        if (cte is not null)
            return cte;

        if (!_catalog.TryResolve(named.Name, out var resolved))
        {
            Report(SqlErrorCode.UnknownObject, named.Name.Span, $"there is no table, collection or view called '{named.Name}'");
            return null;
        }

        if (resolved is CatalogView view)
            return BindView(view, named);

        if (resolved is not CatalogTable table)
        {
            Report(SqlErrorCode.UnsupportedSyntax, named.Name.Span, $"'{resolved.QualifiedName}' is a {resolved.Kind}, which cannot be used as a source");
            return null;
        }

        // A privilege is recorded for every reference, including repeats. The last argument
        // records whether the reference came from inside a view expansion.
        _required.Add(new(table, PrivilegeFlags.Select, named.Name.Span, _expanding.Count > 0));

        // A FOR SYSTEM_TIME slice other than AS OF puts two period columns on
        // the source — but only when they name no column the table already
        // has.
        var columns = table.Columns;
        var isHistoryRead = named.Temporal is not null
            && named.Temporal.Kind != TemporalKind.AsOf;
        if (isHistoryRead)
        {
            if (PeriodColumns.ClashIn(table) is { } clash)
            {
                Report(
                    SqlErrorCode.UnsupportedSyntax,
                    named.Temporal!.Span,
                    $"'{table.QualifiedName}' already has a column called '{clash}', and a " +
                    "FOR SYSTEM_TIME slice adds 'sys_start' and 'sys_end' " +
                    "to every row it returns; rename the column to read this table's history");
            }
            else
            {
                // On a clash the source keeps the table's own columns, and the reported error
                // drops the command.
                columns = PeriodColumns.For(table);
            }
        }

        // The bounds must be literal instants; a statement that changes the
        // database cannot read history at all.
        if (named.Temporal is { Kind: not TemporalKind.All } temporal
            && (!IsConstantInstant(temporal.Start)
                || (temporal.Kind is not TemporalKind.AsOf && !IsConstantInstant(temporal.End!))))
        {
            Report(
                SqlErrorCode.UnsupportedSyntax,
                named.Temporal!.Span,
                $"FOR SYSTEM_TIME {temporal.Kind} needs literal instants");
        }
        else if (named.Temporal is not null && _writeTargetSpan != default)
        {
            Report(
                SqlErrorCode.UnsupportedSyntax,
                named.Temporal.Span,
                "a statement that changes the database cannot read history in the same breath; " +
                "RESTORE TABLE ... AS OF ... TO ... reads an instant into a new table");
        }

        // The index is allocated only after the checks, and the alias defaults to the table's own
        // name.
        var source = new BoundSource(_nextSourceIndex++, named.Alias?.Value ?? table.Name, table, columns, named.Temporal);
        CurrentSources.Add(source);
        return new BoundFromSource(source);
    }

    private void BindSelectElement(Ast.SelectElement element, List<BoundOutputColumn> outputs)
    {
        if (element.Value is StarExpression star)
        {
            ExpandStar(star, outputs);
            return;
        }

        var value = BindExpression(element.Value);
        // The name is empty for anything other than a column, possibly parenthesized. SELECT (a)
        // is named "a", and SELECT a + 1 gets an empty name.
        outputs.Add(new BoundOutputColumn(element.Alias?.Value ?? InferName(element.Value), value));
    }

    private void ExpandStar(StarExpression star, List<BoundOutputColumn> outputs)
    {
        var any = false;
        foreach (var source in CurrentSources)
        {
            // The qualifier is compared with the alias, so once a table is aliased, its table name
            // no longer qualifies a star.
            if (star.Qualifier is not null
                && !SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(star.Qualifier.Name.Value, source.Alias))
            {
                continue;
            }

            any = true;
            // A star read is recorded per source, because no single column reference marks that
            // source as read.
            _readSources.Add(source.Index);

            foreach (var column in source.Columns)
                outputs.Add(new BoundOutputColumn(column.Name, new BoundColumn(star.Span, TypeOf(column, _scope, source.Index), source.Index, column)));
        }

        // Only one diagnostic is reported, however many sources were skipped.
        if (!any)
            Report(SqlErrorCode.UnknownObject, star.Span, star.Qualifier is null ? "* needs at least one source to expand" : $"there is no source called '{star.Qualifier}' in this query");
    }

    private static string InferName(Ast.Expression expression) => expression switch
    {
        ColumnReference column => column.Name.Name.Value,
        ParenthesizedExpression p => InferName(p.Inner),
        _ => string.Empty,
    };
}
