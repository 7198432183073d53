/*
 * Binds SQL statements against the catalog into bound trees, covering INSERT, UPDATE and DELETE, a
 * WITH prefix, subqueries used as sources, and the result types of several built-in functions.
 * Bind dispatches on the statement kind. Each write binder resolves its target with a privilege
 * check and returns Finish(null) when that fails; otherwise it builds the bound node and passes it
 * to Finish. Nested binding reads and rewrites fields of the Binder instance, such as _scope,
 * _orderBy, _nextSourceIndex, CurrentSources, _writeTarget and _viewGuard, so each change is saved
 * and restored, mostly in finally blocks. Errors are collected through Report rather than thrown,
 * so binding goes on after them and uses Variant-typed results.
 */
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Storage;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Resolves names and types against the catalog, producing a <see cref="Bound.BoundStatement"/>.
/// </summary>
public sealed partial class Binder
{
    /// <summary>
    /// The type <paramref name="function"/> yields for <paramref name="arguments"/>.
    /// </summary>
    private SqlType InferFunctionType(BuiltInFunction function, IReadOnlyList<BoundExpression> arguments)
    {
        // Every case reads arguments by position, so the list must already hold at least as many
        // arguments as the case reads.
        switch (function)
        {
            case BuiltInFunction.Coalesce:
                {
                    // NULL only when the last argument can be NULL.
                    var type = arguments[0].Type;
                    // Folds the argument types pairwise from left to right through
                    // TypeSystem.Unify, so each step unifies the running type with the next
                    // argument.
                    for (var index = 1; index < arguments.Count; index++)
                    {
                        var unified = TypeSystem.Unify(type, arguments[index].Type);
                        if (!unified.HasValue)
                        {
                            Report(SqlErrorCode.TypeMismatch, arguments[index].Span,
                               "COALESCE arguments have no common type");
                            // Reports the first argument with no common type, then returns Variant
                            // so the rest of the statement can still be bound.
                            return SqlType.Variant;
                        }

                        type = unified.Value;
                    }

                    // With nullable a, COALESCE(a, 0) comes out non-nullable and COALESCE(0, a)
                    // comes out nullable, because only the last argument's nullability is used.
                    return type.WithNullability(arguments[^1].Type.IsNullable);
                }

            case BuiltInFunction.Avg:
                // Float stays Float; anything exact averages to DECIMAL(18, 6).
                return arguments[0].Type.Kind == SqlTypeKind.Float
                   ? SqlType.Float
                   : new SqlType(SqlTypeKind.Decimal, true, 0, 18, 6, 0, null);

            case BuiltInFunction.NullIf:
                // NULL exactly when the two are equal — always possible.
                return arguments[0].Type.WithNullability(true);

            case BuiltInFunction.Iif:
                {
                    // IIF(b, c, 0) takes the common type of its two results.
                    var unified = TypeSystem.Unify(arguments[1].Type, arguments[2].Type);
                    if (!unified.HasValue)
                    {
                        Report(SqlErrorCode.TypeMismatch, arguments[2].Span,
                           "IIF's two results have no common type: " + arguments[1].Type + " and " + arguments[2].Type);
                        return SqlType.Variant;
                    }

                    // The result is nullable when either branch is; the condition's own
                    // nullability plays no part.
                    return unified.Value.WithNullability(
                       arguments[1].Type.IsNullable || arguments[2].Type.IsNullable);
                }

            default:
                // Every other function takes its first argument's type, marked nullable.
                return arguments[0].Type.WithNullability(true);
        }
    }
    /// <summary>
    /// Builds a Variant-typed literal holding ElvitiaValue.Undefined, so a caller still has an
    /// expression node after an error.
    /// </summary>
    private static BoundExpression Invalid(SourceSpan span) => new BoundLiteral(span, SqlType.Variant, ElvitiaValue.Undefined);

    /// <summary>
    /// Appends to _diagnostics and returns, so one statement can report several errors.
    /// </summary>
    private void Report(SqlErrorCode code, SourceSpan span, string message)
    {
        _diagnostics.Add(new SqlDiagnostic(code, span, message));
    }

    /// <summary>Binds a subquery used as a source, exposing its outputs as the columns of a new source.</summary>
    private BoundFromItem BindDerivedTable(DerivedTableReference derived, bool lateral = false)
    {
        // Without an alias the outputs cannot be referred to, so the derived table is dropped and
        // null is returned.
        if (derived.Alias is not { } alias)
        {
            Report(SqlErrorCode.DerivedTableNeedsAlias, derived.Span, "a subquery used as a source needs an alias to refer to its columns by");
            return null;
        }

        var outerScope = _scope;
        // A lateral subquery's scope has the outer scope as parent, so it can see sources bound
        // before it; any other subquery gets a parentless scope.
        _scope = new Scope(lateral ? outerScope : null);
        BoundQuery query;
        try
        {
            query = BindQueryExpression(derived.Query);
            // ORDER BY, OFFSET and FETCH are attached only when the query binds to a BoundSelect;
            // for other query kinds they are not bound.
            if (query is BoundSelect select && (derived.OrderBy is not null || derived.Offset is not null || derived.Fetch is not null))
            {
                IReadOnlyList<BoundSortKey> orderBy = null;
                if (derived.OrderBy is not null)
                {
                    // BindOrderBy writes its keys into the _orderBy field, so the outer query's
                    // value is saved and put back after the inner keys are taken.
                    var savedOrderBy = _orderBy;
                    BindOrderBy(derived.OrderBy, select);
                    orderBy = _orderBy;
                    _orderBy = savedOrderBy;
                }

                // OFFSET and FETCH are bound while the subquery's scope is still in place.
                var offset = derived.Offset is null ? null : BindExpression(derived.Offset);
                var fetch = derived.Fetch is null ? null : BindExpression(derived.Fetch);
                query = select with { OrderBy = orderBy, Offset = offset, Fetch = fetch };
            }
        }
        finally
        {
            // Put back even when binding throws, so later sources bind in the outer scope.
            _scope = outerScope;
        }

        if (query is null)
            return null;

        var aliases = derived.ColumnAliases;
        // A column-alias list must match the output count exactly, and a mismatch drops the whole
        // source.
        if (aliases is not null && aliases.Count != query.Outputs.Count)
        {
            Report(SqlErrorCode.WrongArgumentCount, derived.Span, $"'{alias.Value}' is given {aliases.Count} column name(s) and its query produces {query.Outputs.Count}");
            return null;
        }

        var columns = new List<CatalogColumn>(query.Outputs.Count);
        for (var index = 0; index < query.Outputs.Count; index++)
        {
            var name = aliases is not null ? aliases[index].Value : query.Outputs[index].Name;
            if (string.IsNullOrEmpty(name))
            {
                Report(SqlErrorCode.ExpectedName, derived.Span, $"column {index + 1} of '{alias.Value}' has no name — alias it, or name it in the " + "column list after the alias");
                // Zero-based, so an unnamed third output is reported as column 3 and named "#2".
                name = $"#{index}";
            }

            // The column's ordinal is its output position and its type is the output's type.
            columns.Add(new CatalogColumn(name, default(PathId), query.Outputs[index].Value.Type, index, null, false, null, false, 1L, 1L));
        }

        // Takes the next source index and carries the bound query in place of a catalog table.
        var source = new BoundSource(_nextSourceIndex++, alias.Value, null, columns, null, query, null, null, null, null, false);
        CurrentSources.Add(source);
        return new BoundFromSource(source);
    }

    public BoundStatement Bind(Statement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        switch (statement)
        {
            case WithStatement withStatement:
                // Set before the CTEs are declared and the body is bound; the finally clears it
                // after the body.
                _withIsRecursive = withStatement.IsRecursive;
                foreach (var cte in withStatement.Ctes)
                    DeclareCte(cte);
                try
                {
                    // Binding the body through Bind again means a body that is itself a WITH is
                    // handled the same way.
                    return Bind(withStatement.Body);
                }
                finally
                {
                    _withIsRecursive = false;
                }

            case SelectStatement select:
                return BindSelect(select);
            case InsertStatement insert:
                return BindInsert(insert);
            case UpdateStatement update:
                return BindUpdate(update);
            case DeleteStatement delete:
                return BindDelete(delete);
            default:
                // Kinds with no case below are reported, and Finish(null) is returned.
                Report(SqlErrorCode.UnsupportedSyntax, statement.Span, statement.GetType().Name + " is parsed but not bound yet");
                return Finish(null);
        }
    }

    /// <summary>Appends the columns an INSERT leaves out that have a default or an identity, with their values in every row.</summary>
    private IReadOnlyList<CatalogColumn> ApplyDefaults(CatalogTable table, IReadOnlyList<CatalogColumn> columns, List<IReadOnlyList<BoundExpression>> rows, SourceSpan span)
    {
        // Picks each non-computed column that has a default or an identity and is not already
        // written; written columns are matched by reference, not by name.
        var defaulted = table.Columns
            .Where(column => !column.IsComputed
                && (column.Default is not null || column.IsIdentity)
                && !columns.Any(written => ReferenceEquals(written, column)))
            .ToList();
        // When nothing is defaulted, the caller's list is returned unchanged.
        if (defaulted.Count == 0)
            return columns;

        // Written columns come first and defaulted ones follow in table order, matching the values
        // appended to each row. For a table (id identity, a, b default 0), INSERT (a) VALUES (1)
        // ends up with columns [a, id, b] and row [1, identity, 0].
        var all = new List<CatalogColumn>(columns);
        all.AddRange(defaulted);
        // Each row is copied, extended and written back into the caller's list.
        for (var index = 0; index < rows.Count; index++)
        {
            var row = new List<BoundExpression>(rows[index]);
            foreach (var column in defaulted)
            {
                if (column.IsIdentity)
                    row.Add(new BoundIdentity(span, column.Type, IdentityKey(table, column), column.IdentitySeed, column.IdentityIncrement));
                else
                    row.Add(Coerce(BindExpression(column.Default), column, span));
            }

            rows[index] = row;
        }

        return all;
    }

    /// <summary>
    /// Joins schema, table and column names with dots, as in "s.t.c".
    /// </summary>
    internal static string IdentityKey(CatalogTable table, CatalogColumn column) => table.Schema + "." + table.Name + "." + column.Name;

    public BoundStatement BindInsert(InsertStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        // Needs the Insert privilege on the target; without it nothing further is bound.
        if (!TryResolveTarget(statement.Target, PrivilegeFlags.Insert, out var table))
            return Finish(null);

        var columns = ResolveInsertColumns(statement, table);
        if (statement.Source is ValuesInsertSource values)
        {
            var rows = new List<IReadOnlyList<BoundExpression>>(values.Rows.Count);
            foreach (var row in values.Rows)
            {
                // A count mismatch is reported but the row is still bound; values past the column
                // count are bound without coercion.
                if (row.Count != columns.Count)
                    Report(SqlErrorCode.WrongArgumentCount, values.Span, $"this row supplies {row.Count} value(s) and '{table.QualifiedName}' expects {columns.Count}");

                var bound = new List<BoundExpression>(row.Count);
                for (var index = 0; index < row.Count; index++)
                {
                    var value = BindExpression(row[index]);
                    bound.Add(index < columns.Count ? Coerce(value, columns[index], row[index].Span) : value);
                }

                rows.Add(bound);
            }

            // Defaults are applied after the supplied values are coerced, so they land after them
            // in every row.
            columns = ApplyDefaults(table, columns, rows, statement.Span);
            var returning = BindReturning(table, statement.Returning, statement.Span);
            return Finish(new BoundInsert(statement.Span, table, columns, rows, null, returning));
        }

        // Sources other than VALUES and a query are reported as unsupported.
        if (statement.Source is not QueryInsertSource source)
        {
            Report(SqlErrorCode.UnsupportedSyntax, statement.Source.Span, statement.Source.GetType().Name + " is recognised but not bound yet");
            return Finish(null);
        }

        // Only a plain SELECT is accepted as the query.
        if (source.Query is not SelectQuery selectQuery)
        {
            Report(SqlErrorCode.UnsupportedSyntax, source.Span, "set operations are recognised but not bound yet");
            return Finish(null);
        }

        var select = BindQuery(selectQuery);
        // A count mismatch is reported, and binding goes on.
        if (select.Outputs.Count != columns.Count)
            Report(SqlErrorCode.WrongArgumentCount, source.Span, $"the query produces {select.Outputs.Count} column(s) and '{table.QualifiedName}' expects {columns.Count}");

        // The columns the query leaves out that have a default or an identity are appended, and
        // their values go in one row that the insert evaluates for each row the query gives.
        var defaults = new List<IReadOnlyList<BoundExpression>> { Array.Empty<BoundExpression>() };
        // The single empty row receives the defaulted values; it is evaluated once per row the
        // query yields.
        columns = ApplyDefaults(table, columns, defaults, statement.Span);
        var returned = BindReturning(table, statement.Returning, statement.Span);
        // When no column was defaulted the template row is still empty, so no rows are passed.
        return Finish(new BoundInsert(statement.Span, table, columns, defaults[0].Count == 0 ? Array.Empty<IReadOnlyList<BoundExpression>>() : defaults, select, returned));
    }

    /// <summary>The columns a RETURNING clause names; every column when it names none, and null when there is no clause.</summary>
    private IReadOnlyList<CatalogColumn> BindReturning(CatalogTable table, IReadOnlyList<NamePart> names, SourceSpan span)
    {
        // No RETURNING clause gives null, while a bare RETURNING with no names gives every table
        // column.
        if (names is null)
            return null;
        if (names.Count == 0)
            return table.Columns;

        var columns = new List<CatalogColumn>(names.Count);
        foreach (var name in names)
        {
            // Unknown names are reported and skipped, so the list can be shorter than the names
            // given.
            if (!table.TryGetColumn(name.Value, out var column) || column is null)
                Report(SqlErrorCode.UnknownColumn, span, $"'{table.QualifiedName}' has no column called '{name.Value}' to RETURNING");
            else
                columns.Add(column);
        }

        return columns;
    }

    /// <summary>The columns an INSERT writes: the ones it names, or every writable column of the target or view.</summary>
    private IReadOnlyList<CatalogColumn> ResolveInsertColumns(InsertStatement statement, CatalogTable table)
    {
        if (statement.Columns is null)
        {
            // Through a view, the second item of each view column pair names the base column;
            // pairs that do not resolve, and computed or identity columns, are dropped, and the
            // view's column order is kept.
            if (_viewColumns is not null)
                return
                [
                    .. _viewColumns
                        .Select(pair => table.TryGetColumn(pair.Item2, out var column) ? column : null)
                        .Where(column => column is not null && !column.IsComputed && !column.IsIdentity)
                ];

            // Without a view, the target's non-computed, non-identity columns in table order.
            return [.. table.Columns.Where(column => !column.IsComputed && !column.IsIdentity)];
        }

        var columns = new List<CatalogColumn>(statement.Columns.Count);
        foreach (var name in statement.Columns)
        {
            // Unknown names are reported and skipped, so a later row can look too long for the
            // resolved list.
            var column = TargetColumn(name.Value, table);
            if (column is not null)
                columns.Add(column);
            else
                Report(SqlErrorCode.UnknownColumn, statement.Target.Span, $"'{_viewName ?? table.QualifiedName}' has no column called '{name.Value}'");
        }

        return columns;
    }

    public BoundStatement BindUpdate(UpdateStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        // Needs the Update privilege on the target.
        if (!TryResolveTarget(statement.Target, PrivilegeFlags.Update, out var table))
            return Finish(null);

        // The rows to update are bound first, with the view's filter folded into WHERE.
        var source = BindWriteSource(statement.Alias, table, statement.From, statement.Where, _viewFilter, statement.Span);
        var assignments = new List<BoundAssignment>(statement.Assignments.Count);
        // Guard() returns a value that the finally writes back to _viewGuard, so guard state
        // changed while binding assignments does not outlive them.
        var savedGuard = Guard();
        try
        {
            foreach (var clause in statement.Assignments)
            {
                var assignment = BindAssignment(clause, table);
                if (assignment is not null)
                    assignments.Add(assignment);
            }
        }
        finally
        {
            _viewGuard = savedGuard;
        }

        // Runs after the source and the assignments are bound.
        CollectTargetReadPrivilege(table);
        var returning = BindReturning(table, statement.Returning, statement.Span);
        return Finish(new BoundUpdate(statement.Span, table, source, assignments, returning));
    }

    public BoundStatement BindDelete(DeleteStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        // Needs the Delete privilege; DELETE binds no RETURNING clause here.
        if (!TryResolveTarget(statement.Target, PrivilegeFlags.Delete, out var table))
            return Finish(null);

        var source = BindWriteSource(statement.Alias, table, statement.From, statement.Where, _viewFilter, statement.Span);
        CollectTargetReadPrivilege(table);
        return Finish(new BoundDelete(statement.Span, table, source));
    }

    /// <summary>
    /// Binds the rows a write reads: the target, its FROM sources, and its WHERE with the
    /// view's filter folded in.
    /// </summary>
    private BoundSelect BindWriteSource(NamePart? alias, CatalogTable table, IReadOnlyList<TableReference> from, Expression where, Expression viewFilter, SourceSpan statementSpan = default)
    {
        // The target may be aliased once: naming it with two different aliases is refused.
        var targetAlias = TargetAliasIn(from, table, out var conflicting);
        // Only two different aliases, compared case-insensitively, are an error; one alias, or the
        // same one twice, is accepted.
        if (conflicting is not null && alias is { } named && !string.Equals(conflicting, named.Value, StringComparison.OrdinalIgnoreCase))
            Report(SqlErrorCode.WriteTargetAliasAmbiguous, statementSpan,
               $"the target is aliased twice, as '{named.Value}' and as '{conflicting}' — "
                + "name it once, because choosing between them silently is how a write ends up against rows nobody named");

        // Bound before the FROM sources: ordinal order is the scope's rule, not the output's.
        var index = _nextSourceIndex++;
        // The target's name is the statement's alias, then the FROM alias, then the view name,
        // then the table name.
        var name = alias?.Value ?? targetAlias ?? _viewName ?? table.Name;
        var target = new BoundSource(index, name, table, table.Columns, null, null, null, null, null, null, false);
        CurrentSources.Add(target);
        BoundFromItem joined = new BoundFromSource(target);

        // Set while the FROM items are bound; NamesWriteTarget compares against _writeTarget when
        // it is given no table.
        _writeTarget = table;
        _writeTargetSource = target;

        // A view guard is built only when binding through a view, keyed by the target's source
        // index.
        _viewGuardFor = _viewName is not null ? new ViewGuard(target.Index, _viewColumns ?? Array.Empty<(string, string)>()) : null;
        var savedGuard = Guard();
        BoundExpression boundWhere;
        BoundFromItem others = null;
        try
        {
            if (from is not null)
                foreach (var item in from)
                {
                    // Each item is bound before the check, so its sources enter CurrentSources
                    // either way.
                    var bound = BindTableReference(item);
                    // A FROM item that already contains the target replaces the target's place
                    // rather than being cross-joined to it, so UPDATE t FROM t JOIN u reads
                    // (t JOIN u), not t × (t JOIN u). Other items are cross-joined to it.
                    if (FindTarget(item, table) is not null)
                        joined = bound;
                    else
                        others = others is null ? bound : CrossJoin(others, bound);
                }

            // The non-target items are cross-joined to the target after the loop, so UPDATE t FROM
            // u, v reads t × (u × v).
            if (others is not null)
                joined = CrossJoin(joined, others);

            // Cleared before WHERE is bound, and cleared again in the finally in case binding
            // throws.
            _writeTarget = null;
            _writeTargetSource = null;
            boundWhere = where is null ? null : BindPredicate(where, "WHERE");
        }
        finally
        {
            _writeTarget = null;
            _writeTargetSource = null;
            _viewGuard = savedGuard;
        }

        // The view's filter is bound after the guard is restored and outside the try, then ANDed
        // with the statement's WHERE, keeping that WHERE's type.
        if (viewFilter is not null)
        {
            var viewPredicate = BindPredicate(viewFilter, "WHERE");
            if (viewPredicate is not null)
                boundWhere = boundWhere is null ? viewPredicate : new BoundBinary(boundWhere.Span, boundWhere.Type, BinaryOperator.And, boundWhere, viewPredicate);
        }

        // Both the statement's and the view's predicates are checked for aggregates.
        if (boundWhere is not null)
            RejectAggregates(boundWhere, "a WHERE clause", "there is no group to aggregate over");

        // The result has no outputs; it carries every current source, the join conditions, the
        // join tree and the combined WHERE.
        return new BoundSelect(where?.Span ?? default, [.. CurrentSources], Array.Empty<BoundOutputColumn>(), CurrentJoinConditions.ToArray(), boundWhere, null, null, false, null, joined, null, null, null);
    }

    /// <summary>The alias of the first FROM reference that names <paramref name="table"/> with one.</summary>
    private string TargetAliasIn(IReadOnlyList<TableReference> from, CatalogTable table, out string conflicting)
    {
        // The out value is set only when an alias is returned, and it always equals that alias.
        conflicting = null;
        if (from is not null)
            foreach (var reference in from)
            {
                // References are searched in order, and the first target reference with an alias
                // wins.
                var found = FindTarget(reference, table);
                if (found?.Alias is { } alias)
                {
                    conflicting = alias.Value;
                    return alias.Value;
                }
            }

        return null;
    }

    /// <summary>The first FROM reference naming the target.</summary>
    private NamedTableReference FindTarget(TableReference reference, CatalogTable table)
    {
        // Searches depth first, left before right, through joins and parentheses; other kinds of
        // reference are not searched.
        switch (reference)
        {
            case NamedTableReference named when NamesWriteTarget(named.Name, table):
                return named;
            case JoinTableReference join:
                return FindTarget(join.Left, table) ?? FindTarget(join.Right, table);
            case ParenthesizedTableReference paren:
                return FindTarget(paren.Inner, table);
            default:
                return null;
        }
    }

    /// <summary>Whether a write-target name names <paramref name="table"/> or, in a view's body, names the target it reads through.</summary>
    private bool NamesWriteTarget(ObjectName name, CatalogTable table = null)
    {
        // A name the catalog cannot resolve never names the target.
        if (!_catalog.TryResolve(name, out var resolved))
            return false;
        // Outside a view body the name must resolve to the given table, or to _writeTarget when
        // none is given; inside one, it must resolve to the view object and the table is ignored.
        return _viewObject is null ? ReferenceEquals(resolved, table ?? _writeTarget) : ReferenceEquals(resolved, _viewObject);
    }

    /// <summary>Binds one SET clause, aimed at the column its left side names.</summary>
    private BoundAssignment BindAssignment(SetClause assignment, CatalogTable table)
    {
        switch (assignment.Target)
        {
            case ColumnReference target:
                {
                    // Only the column part of the reference's name is looked up.
                    var column = TargetColumn(target.Name.Name.Value, table);
                    if (column is null)
                    {
                        Report(SqlErrorCode.UnknownColumn, target.Span, $"'{_viewName ?? table.QualifiedName}' has no column called '{target.Name}'");
                        return null;
                    }

                    // The value is coerced to the column's type, and the assignment writes to the
                    // column's path.
                    var value = Coerce(BindExpression(assignment.Value), column, assignment.Value.Span);
                    return new BoundAssignment(assignment.Span, column.Path, column.Name, value);
                }

            case JsonAccessExpression json:
                {
                    // `UPDATE t SET doc.tags[0] = 'x'` — a path into the row's document.
                    var access = (BoundJsonAccess)BindJsonAccess(json);
                    // PinnedPath is null when the path is not constant, and such an assignment is
                    // refused.
                    if (access.PinnedPath is not { } path)
                    {
                        Report(SqlErrorCode.UnsupportedSyntax, json.Path.Span, "the path an assignment writes must be a constant — which member is being set cannot depend on the row being set");
                        return null;
                    }

                    // The assignment is named by the access's SQL text, and its value is bound
                    // without coercion.
                    return new BoundAssignment(assignment.Span, path, SqlWriter.Write(json), BindExpression(assignment.Value));
                }

            default:
                // Any other left side is reported, and null is returned so the caller skips it.
                Report(SqlErrorCode.UnsupportedSyntax, assignment.Target.Span, assignment.Target.GetType().Name + " cannot be assigned to");
                return null;
        }
    }
}
