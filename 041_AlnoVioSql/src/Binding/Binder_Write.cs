namespace AlnoVio.Sql.Binding;

using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

/// <summary>The write side of the binder: resolving the table an "INSERT", "UPDATE" or "DELETE" targets, directly
/// or through an updatable view, and binding the table-valued sources a FROM clause draws from functions.</summary>
public sealed partial class Binder
{
    /// <summary>Resolves the table a write names and records the privilege the write needs on it.</summary>
    /// <remarks>
    /// A name that does not resolve, a view that cannot be written through, and an object that is neither a
    /// table nor a view are each reported against the name. A write through a view records the privilege on the
    /// view and again on the table behind it.
    /// </remarks>
    private bool TryResolveTarget(ObjectName name, PrivilegeFlags privileges, out CatalogTable? table)
    {
        table = null;
        // The span is kept before resolution so that CollectTargetReadPrivilege can report SELECT
        // against the name as written, even when the target turns out to be a view.
        _writeTargetSpan = name.Span;
        if (!_catalog.TryResolve(name, out var resolved))
        {
            Report(SqlErrorCode.UnknownObject, name.Span, $"there is no table or collection called '{name}'");
            return false;
        }
        if (resolved is CatalogView viewTarget)
        {
            // The view's privilege is recorded before the updatability check, so it is listed even
            // when writing through the view then fails.
            _required.Add(new RequiredPrivilege(viewTarget, privileges, name.Span));
            // A null result fails the deconstruction pattern and means the view cannot be written
            // through; the reason is expected to be set in that case.
            if (UpdatableView.Resolve(viewTarget, _catalog, out var reason) is not (var behind, var filter, var viewColumns))
            {
                Report(SqlErrorCode.UnsupportedSyntax, name.Span, reason!);
                return false;
            }
            table = behind;
            _viewFilter = filter;
            _viewColumns = viewColumns;
            _viewName = viewTarget.Name;
            _viewObject = viewTarget;
            // The same privileges are required on the base table, flagged as reached through the
            // view.
            _required.Add(new RequiredPrivilege(table, privileges, name.Span, ThroughView: true));
            return true;
        }
        if (resolved is not CatalogTable target)
        {
            Report(SqlErrorCode.UnsupportedSyntax, name.Span,
                $"'{resolved.QualifiedName}' is a {resolved.Kind}, and writing through one is not implemented yet");
            return false;
        }
        table = target;
        // View state is cleared on the plain-table path so that values left by an earlier view
        // target do not apply here.
        _viewFilter = null;
        _viewColumns = null;
        _viewName = null;
        _viewObject = null;
        _required.Add(new RequiredPrivilege(table, privileges, name.Span));
        return true;
    }

    /// <summary>
    /// Hands out the pending guard once, then resets it to _viewGuardFor, so a second call gets
    /// that value instead.
    /// </summary>
    private ViewGuard? Guard() { var guard = _viewGuard; _viewGuard = _viewGuardFor; return guard; }

    private CatalogColumn? TargetColumn(string written, CatalogTable table)
    {
        // Through a view, the written name is mapped to its base column first; the result is null
        // when the view exposes no such column or the base table lacks it.
        var baseName = _viewColumns is null ? written : UpdatableView.BaseColumnFor(_viewColumns, written);
        return baseName is not null && table.TryGetColumn(baseName, out var column) ? column : null;
    }

    /// <summary>
    /// Records that the statement also reads its own target, which needs SELECT on it as well.
    /// </summary>
    private void CollectTargetReadPrivilege(CatalogTable target)
    {
        // Source index 0 stands for the write target here; a statement that never reads it needs
        // no SELECT.
        if (_readSources.Contains(0))
            _required.Add(new RequiredPrivilege(target, PrivilegeFlags.Select, _writeTargetSpan, ThroughView: _viewColumns is not null));
    }

    private BoundExpression Coerce(BoundExpression value, CatalogColumn column, SourceSpan span)
    {
        if (TypeSystem.Coerce(value.Type, column.Type) is CoercionResult.Impossible)
        {
            Report(SqlErrorCode.TypeMismatch, span,
                $"{value.Type} cannot be written to '{column.Name}', which is {column.Type}");
            // The unconverted value is returned after reporting so binding can go on and surface
            // further errors.
            return value;
        }
        return Convert(value, column.Type);
    }

    private BoundFromItem BindFunctionTable(FunctionTableReference function)
    {
        // A user function of the same name comes first; otherwise the only built-in table-valued function is
        // OPENJSON, which is not a name in the catalog.
        if (_catalog.TryResolve(function.Call.Name, out var resolved) &&
            resolved is CatalogFunction user)
        {
            // A scalar user function is reported rather than falling through to OPENJSON, so a
            // user name always shadows the built-in.
            if (!user.IsTableValued)
            {
                Report(SqlErrorCode.UnsupportedSyntax, function.Span,
                    $"'{user.QualifiedName}' is a scalar function — call it as an expression, not in FROM");
                return null!;
            }
            return BindUserTableFunction(user, function);
        }
        var name = function.Call.Name.ToString();
        if (!string.Equals(name, OpenJsonName, StringComparison.OrdinalIgnoreCase))
        {
            Report(SqlErrorCode.UnsupportedSyntax, function.Span,
                $"there is no table-valued function called '{name}' — OPENJSON is built in, and user " +
                "functions are filed with CREATE FUNCTION … RETURNS TABLE");
            return null!;
        }
        if (function.Call.Arguments.Count is < 1 or > 2)
        {
            Report(SqlErrorCode.WrongArgumentCount, function.Span,
                "OPENJSON takes the document and, optionally, a path into it: OPENJSON(doc) or " +
                "OPENJSON(doc, '$.items')");
            return null!;
        }
        if (function.Alias is not { } alias)
        {
            Report(SqlErrorCode.DerivedTableNeedsAlias, function.Span,
                "OPENJSON needs an alias to refer to its key, value and type columns by");
            return null!;
        }
        var document = BindExpression(function.Call.Arguments[0]);
        string? path = null;
        if (function.Call.Arguments.Count == 2)
        {
            if (function.Call.Arguments[1] is not LiteralExpression { Value.TypeCode: ElvitiaTypeCode.Utf8 } literal)
            {
                Report(SqlErrorCode.UnsupportedSyntax, function.Call.Arguments[1].Span,
                    "OPENJSON's path has to be written as a string literal, because it decides what the rows " +
                    "look like and a plan is built once");
                return null!;
            }
            path = literal.Value.AsString;
        }
        if (function.With is { } declared)
            return BindShredWith(function, alias, document, path, declared);
        var given = function.ColumnAliases;
        // A null list means no aliases; an empty list counts as a mismatch here, unlike in
        // ApplyColumnAliases.
        if (given is not null && given.Count != 3)
        {
            Report(SqlErrorCode.WrongArgumentCount, function.Span,
                $"'{alias.Value}' is given {given.Count} column name(s) and OPENJSON produces three: " +
                "key, value and type");
            return null!;
        }
        var columns = new List<CatalogColumn>(3)
        {
            new(given is null ? "key" : given[0].Value, default, SqlType.Variant, 0),
            new(given is null ? "value" : given[1].Value, default, SqlType.Variant, 1),
            new(given is null ? "type" : given[2].Value, default, SqlType.Integer, 2),
        };
        // The index is taken only after every check passes, so a failed binding consumes no source
        // index.
        var arguments = _nextSourceIndex++;
        var source = new BoundSource(arguments, alias.Value, Table: null, columns, Shred: new BoundShred(document, path));
        CurrentSources.Add(source);
        return new BoundFromSource(source);
    }

    /// <summary>The "WITH" form of OPENJSON: name the columns and where each comes from, and let the reader
    /// choose rather than taking what "type" reports.</summary>
    private BoundFromItem BindShredWith(FunctionTableReference function, NamePart alias, BoundExpression document,
        string? path, IReadOnlyList<OpenJsonColumn> declared)
    {
        // This is reported without returning; the WITH list is used and the alias list is ignored.
        if (function.ColumnAliases is not null)
            Report(SqlErrorCode.UnsupportedSyntax, function.Span,
                "OPENJSON takes a column alias list or a WITH list, not both: the alias list renames the three " +
                "default columns and WITH replaces them");
        var columns = new List<CatalogColumn>(declared.Count);
        var shret = new List<BoundShredColumn>(declared.Count);
        for (var i = 0; i < declared.Count; i++)
        {
            var column = declared[i];
            // Every WITH column is made nullable, whatever its declaration says.
            var type = TypeSystem.Resolve(column.Type, true).WithNullability(true);
            // Without an explicit path, a column named total reads from "$.total".
            var columnPath = column.Path ?? "$." + column.Name.Value;
            columns.Add(new CatalogColumn(column.Name.Value, default, type, i));
            shret.Add(new BoundShredColumn(column.Name.Value, columnPath, type));
        }
        var source = new BoundSource(_nextSourceIndex++, alias.Value, Table: null, columns,
            Shred: new BoundShred(document, path, shret));
        CurrentSources.Add(source);
        return new BoundFromSource(source);
    }

    /// <summary>A table-valued function a user registered, filed under the FROM item's alias or, without one,
    /// under the function's name.</summary>
    private BoundFromItem BindUserTableFunction(CatalogFunction function, FunctionTableReference reference)
    {
        // EXECUTE is recorded before the arguments are bound, so it is listed even when the call
        // fails.
        _required.Add(new RequiredPrivilege(function, PrivilegeFlags.Execute, reference.Call.Name.Span));
        var argumentMap = BindTableFunctionArguments(function, reference);
        if (argumentMap is null)
            return null!;
        // Without an alias, the source is filed under the function's unqualified name.
        var filedAs = (reference.Alias?.Value) ?? function.Name;
        if (function.IsExternal)
        {
            // An external one has no body to expand, so it becomes a source whose rows come back from running
            // the routine with the bound arguments.
            var arguments = function.Parameters.Select(parameter => argumentMap[parameter.Name]).ToList();
            var columns = ApplyColumnAliases(function.ReturnTableColumns, reference, function.QualifiedName);
            if (columns is null)
                return null!;
            var source = new BoundSource(_nextSourceIndex++, filedAs, Table: null, columns,
                ExternalTvf: new BoundExternalTvf(function, arguments));
            CurrentSources.Add(source);
            return new BoundFromSource(source);
        }
        if (function.IsMultiStatementTableValued)
        {
            // A multi-statement body takes its columns from the declared return table rather than from a
            // single query.
            var arguments = function.Parameters.Select(parameter => argumentMap[parameter.Name]).ToList();
            var columns = ApplyColumnAliases(function.ReturnTableColumns, reference, function.QualifiedName);
            if (columns is null)
                return null!;
            var source = new BoundSource(_nextSourceIndex++, filedAs, Table: null, columns,
                MultiStatementTvf: new BoundMultiStatementTvf(function, arguments));
            CurrentSources.Add(source);
            return new BoundFromSource(source);
        }
        // Cycle check against the stack of bodies being expanded, compared by reference; a chain a
        // -> b that reaches a again is reported with the chain listed.
        if (_expandingFunctions.Any(f => ReferenceEquals(f, function)))
        {
            Report(SqlErrorCode.UnsupportedSyntax, reference.Span,
                $"'{function.QualifiedName}' is defined in terms of itself, through " +
                $"{string.Join(" -> ", _expandingFunctions.Select(f => f.QualifiedName))}");
            return null!;
        }
        // The inline body is bound in place with a fresh scope, so the caller's columns are not visible
        // inside it; only the bound arguments are.
        var outerScope = _scope;
        var outerParams = _inlineParameters;
        _scope = new Scope(null);
        _inlineParameters = argumentMap;
        _expandingFunctions.Add(function);
        BoundQuery? body;
        try
        {
            body = BindQueryExpression(function.TableBody!);
        }
        finally
        {
            // Pops the entry pushed above; nested expansions unwind in reverse order.
            _expandingFunctions.RemoveAt(_expandingFunctions.Count - 1);
            _inlineParameters = outerParams;
            _scope = outerScope;
        }
        if (body is null)
            return null!;
        var columns2 = TableFunctionColumns(function, body, reference);
        if (columns2 is null)
            return null!;
        // The index is taken after the body is bound, so sources inside the body are numbered
        // before this one.
        var inlined = new BoundSource(_nextSourceIndex++, filedAs, Table: null, columns2, Query: body);
        CurrentSources.Add(inlined);
        return new BoundFromSource(inlined);
    }

    /// <summary>A column alias list, applied: renamed in order and checked against how many columns there are.</summary>
    private List<CatalogColumn>? ApplyColumnAliases(IReadOnlyList<CatalogColumn> declared,
        FunctionTableReference reference, string qualifiedName)
    {
        var aliases = reference.ColumnAliases;
        // An empty alias list is treated the same as no list.
        if (aliases is { Count: > 0 } && aliases.Count != declared.Count)
        {
            Report(SqlErrorCode.WrongArgumentCount, reference.Span,
                $"'{qualifiedName}' produces {declared.Count} column(s) and the alias " +
                $"list has {aliases.Count}");
            return null;
        }
        if (aliases is not { Count: > 0 })
            return declared.ToList();
        var list = new List<CatalogColumn>(declared.Count);
        for (var i = 0; i < declared.Count; i++)
            list.Add(declared[i] with { Name = aliases[i].Value });
        return list;
    }

    /// <summary>Binds the call's arguments against the parameters the function was registered with, filling in
    /// the defaults the call left out — in the types the parameters are declared as.</summary>
    private Dictionary<string, BoundExpression>? BindTableFunctionArguments(CatalogFunction function,
        FunctionTableReference reference)
    {
        var call = reference.Call;
        if (call.Arguments.Count > function.Parameters.Count)
        {
            Report(SqlErrorCode.WrongArgumentCount, call.Span,
                $"{function.QualifiedName} takes {function.Parameters.Count} argument(s), " +
                $"and this call has {call.Arguments.Count}");
            return null;
        }
        // Every omitted trailing parameter needs a default. With parameters (a, b = 1, c), a call
        // with one argument fails because c has none.
        if (function.Parameters.Count - call.Arguments.Count > 0 &&
            function.Parameters.Skip(call.Arguments.Count).Any(p => p.Default is null))
        {
            Report(SqlErrorCode.WrongArgumentCount, call.Span,
                $"{function.QualifiedName} takes {function.Parameters.Count} argument(s), " +
                $"and this call has {call.Arguments.Count}");
            return null;
        }
        // Keys ignore case, so lookups by parameter name do too.
        var bound = new Dictionary<string, BoundExpression>(function.Parameters.Count, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < function.Parameters.Count; i++)
        {
            var parameter = function.Parameters[i];
            BoundExpression value;
            if (i < call.Arguments.Count)
                value = BindExpression(call.Arguments[i]);
            else
            {
                // The default is itself an expression, bound as one (a literal or a call, against no columns).
                var inner = new Binder(_catalog, _source, null,
                    function.Parameters.ToDictionary(p => p.Name, p => p.Type, StringComparer.OrdinalIgnoreCase));
                // Errors in a default are copied into this binder so they surface on this
                // statement.
                value = inner.BindExpressionPublic(parameter.Default!);
                _diagnostics.AddRange(inner.Diagnostics);
            }
            if (TypeSystem.Coerce(value.Type, parameter.Type) is CoercionResult.Impossible)
            {
                Report(SqlErrorCode.TypeMismatch, value.Span,
                    $"{value.Type} cannot be passed to '{parameter.Name}', which is {parameter.Type}");
                return null;
            }
            // An Identical coercion gets no Convert wrapper; any other possible coercion is
            // converted to the declared type.
            if (TypeSystem.Coerce(value.Type, parameter.Type) is not CoercionResult.Identity)
                value = Convert(value, parameter.Type);
            bound[parameter.Name] = value;
        }
        return bound;
    }

    /// <summary>The columns a table-valued function's body yields, renamed if the FROM item gave its columns
    /// names.</summary>
    private List<CatalogColumn>? TableFunctionColumns(CatalogFunction function, BoundQuery body,
        FunctionTableReference reference)
    {
        var aliases = reference.ColumnAliases;
        if (aliases is { Count: > 0 } && aliases.Count != body.Outputs.Count)
        {
            Report(SqlErrorCode.WrongArgumentCount, reference.Span,
                $"'{function.QualifiedName}' produces {body.Outputs.Count} column(s) and the alias " +
                $"list has {aliases.Count}");
            return null;
        }
        var columns = new List<CatalogColumn>(body.Outputs.Count);
        for (var i = 0; i < body.Outputs.Count; i++)
        {
            var type = body.Outputs[i].Value.Type;
            var name = aliases is { Count: > 0 } ? aliases[i].Value : body.Outputs[i].Name;
            if (string.IsNullOrEmpty(name))
            {
                Report(SqlErrorCode.ExpectedName, reference.Span,
                    $"column {i + 1} of '{function.QualifiedName}' has no name — alias it in the " +
                    "function body, or name it in the column list after the call");
                // An unnamed output gets a placeholder so binding can continue: the third column
                // becomes "#2", zero-based, while the message counts from one.
                name = $"#{i}";
            }
            columns.Add(new CatalogColumn(name, default, type, i));
        }
        return columns;
    }
}
