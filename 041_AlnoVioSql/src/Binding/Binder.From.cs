using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

public sealed partial class Binder
{
    // ------------------------------------------------------------------ FROM --

    /// <summary>
    /// Binds a common table expression at the point it is named in a FROM
    /// clause, as a source whose rows are the body evaluated afresh.
    ///
    /// The body is bound in a fresh scope that sees only the CTEs defined
    /// before this one. In particular the body does not look at the columns of
    /// the query that names it: a CTE cannot name a column of the enclosing
    /// query, even a unique one.
    /// </summary>
    private BoundFromItem BindCte(NamedTableReference reference)
    {
        // A qualified name never names a CTE, and a CTE at or past the horizon is not yet visible.
        // In both cases null comes back with no error reported.
        if (reference.Name.Parts.Count > 1
            || !_ctes.TryGetValue(reference.Name.Name.Value, out var entry)
            || entry.Number >= _cteHorizon)
        {
            return null;
        }
        var cte = entry.Definition;

        if (reference.Temporal is not null)
        {
            Report(SqlErrorCode.UnsupportedSyntax, reference.Temporal.Span,
                "FOR SYSTEM_TIME names an instant of a stored object, and a WITH query is neither");
            return null;
        }

        // Inside the recursive arms of this CTE, a reference to it reads the
        // previous iteration's working table.
        if (_bindingRecursiveBody.Contains(cte.Name.Value)
            && _recursiveWorkingColumns.TryGetValue(cte.Name.Value, out var workingColumns))
        {
            // Every reference to the working table takes its own source index, even two references
            // in the same arm.
            var recIndex = _nextSourceIndex++;
            var recName = reference.Alias?.Value ?? cte.Name.Value;
            var recSource = new BoundSource(
                recIndex, recName, Table: null, Columns: workingColumns, Temporal: null,
                Query: null, Shred: null, IsRecursiveWorkingTable: true);
            CurrentSources.Add(recSource);
            return new BoundFromSource(recSource);
        }

        // Recursion: under WITH RECURSIVE, a CTE whose body reads itself.
        //
        // A CTE that does NOT refer to itself under WITH RECURSIVE is ordinary
        // and falls through unchanged.
        if (_withIsRecursive && QueryReferencesCte(cte.Body, cte.Name.Value))
        {
            return BindRecursiveCte(cte, entry.Number, reference);
        }

        // The enclosing scope and horizon are restored in the finally, so an exception in the body
        // cannot leave the binder inside the CTE's frame.
        var saved = _scope;
        _scope = new Scope(parent: null);
        var savedHorizon = _cteHorizon;
        // The body sees only CTEs whose order is below its own. The CTE itself is excluded, so
        // under a plain WITH a self-reference does not resolve to it. For example, the third CTE
        // (order 2) sees orders 0 and 1.
        _cteHorizon = entry.Number;
        BoundQuery body;
        try
        {
            body = BindQueryExpression(cte.Body);
        }
        finally
        {
            _cteHorizon = savedHorizon;
            _scope = saved;
        }
        // A null body has already been reported while binding it, so nothing more is reported
        // here.
        if (body is null)
        {
            return null;
        }

        // An error here has already been reported by CteColumns, so null is passed on without
        // another report.
        var columns = CteColumns(cte, body, reference.Name.Span);
        if (columns is null)
        {
            return null;
        }

        var index = _nextSourceIndex++;
        var name = reference.Alias?.Value ?? cte.Name.Value;
        // A CTE's rows are the body's result, computed afresh at the FROM. There
        // is nothing to reference into and nothing to write through: the rows
        // are the base tables the body names.
        var cteSource = new BoundSource(index, name, Table: null, columns, Temporal: null, Query: body);
        CurrentSources.Add(cteSource);
        return new BoundFromSource(cteSource);
    }

    /// <summary>
    /// Binds a recursive common table expression.
    ///
    /// The names and types the CTE declares are decided before the arms are
    /// bound, from the anchors alone: an arm is then checked to produce that
    /// many columns, and a mismatch is an error rather than silently wrong
    /// rows.
    /// </summary>
    private BoundFromItem BindRecursiveCte(
        CommonTableExpression cte, int order, NamedTableReference reference)
    {
        if (!TrySplitRecursiveBody(cte, out var anchors, out var recursiveArms, out var isAll))
        {
            return null;
        }

        // --- Bind the anchors, in a fresh scope that sees only the CTEs
        // defined before this one.
        var saved = _scope;
        var savedHorizon = _cteHorizon;
        _scope = new Scope(parent: null);
        _cteHorizon = order;

        var boundAnchors = new List<BoundQuery>(anchors.Count);
        try
        {
            // If any anchor fails, binding stops at once, and the finally still restores the scope
            // and horizon.
            foreach (var anchor in anchors)
            {
                // Each anchor is bound on its own: anchors are independent
                // queries, and none of them reads the CTE.
                var bound = BindQueryExpression(anchor);
                if (bound is null) return null;
                boundAnchors.Add(bound);
            }
        }
        finally
        {
            _cteHorizon = savedHorizon;
            _scope = saved;
        }

        // --- The anchors fix the interface. Every arm must produce that
        // many columns, and the working table is the union of them.
        var firstOutputs = boundAnchors[0].Outputs;
        // Anchors are compared by column count only, not by type.
        for (var i = 1; i < boundAnchors.Count; i++)
        {
            if (boundAnchors[i].Outputs.Count != firstOutputs.Count)
            {
                Report(SqlErrorCode.TypeMismatch, cte.Span,
                    $"recursive CTE '{cte.Name.Value}' has anchors with different column counts");
                return null;
            }
        }

        // The declared names are checked against the first anchor, and every column's type comes
        // from it. Other anchors are checked above for count only.
        var columns = CteColumns(cte, boundAnchors[0], reference.Name.Span);
        if (columns is null)
        {
            return null;
        }

        // The working set is registered BEFORE the arms are bound, because
        // binding an arm must produce exactly these columns and a
        // reference to the CTE inside an arm is resolved to the working
        // table by name with the width these columns give it.
        _recursiveWorkingColumns[cte.Name.Value] = columns;
        _bindingRecursiveBody.Add(cte.Name.Value);

        var boundArms = new List<BoundQuery>(recursiveArms.Count);
        try
        {
            foreach (var arm in recursiveArms)
            {
                // OWN SCOPE. An arm is a complete query that happens to refer
                // to the CTE; the horizon is widened by one so that the CTE's
                // own name resolves.
                var armSaved = _scope;
                _scope = new Scope(parent: null);
                // Widening the horizon to order + 1 makes this CTE's own name visible, because its
                // order is now below the horizon. CTEs defined after it stay hidden. For example,
                // with order 2 the arm sees the CTEs of order 0, 1 and 2.
                _cteHorizon = order + 1;
                try
                {
                    var bound = BindQueryExpression(arm);
                    if (bound is null) return null;
                    // Only the column count of an arm is compared here; its types do not change
                    // the CTE's columns.
                    if (bound.Outputs.Count != columns.Count)
                    {
                        Report(SqlErrorCode.TypeMismatch, cte.Span,
                            $"recursive arm of '{cte.Name.Value}' produces {bound.Outputs.Count} "
                            + $"column(s) and the anchor produces {columns.Count}");
                        return null;
                    }
                    boundArms.Add(bound);
                }
                finally
                {
                    // The horizon goes back to the caller's value after every arm, not to order +
                    // 1. The next iteration sets order + 1 again, so each arm starts from the same
                    // horizon.
                    _cteHorizon = savedHorizon;
                    _scope = armSaved;
                }
            }
        }
        finally
        {
            // This is removed in a finally so that every exit, early error returns included,
            // leaves no working table behind. A later reference to this CTE outside its arms then
            // binds the whole recursive CTE afresh.
            _bindingRecursiveBody.Remove(cte.Name.Value);
            _recursiveWorkingColumns.Remove(cte.Name.Value);
        }

        var recursiveCte = new BoundRecursiveCte(cte.Name.Value, boundAnchors, boundArms, isAll);

        var index = _nextSourceIndex++;
        var name = reference.Alias?.Value ?? cte.Name.Value;
        var source = new BoundSource(
            index, name, Table: null, Columns: columns, Temporal: null,
            Query: null, RecursiveCte: recursiveCte);
        CurrentSources.Add(source);
        return new BoundFromSource(source);
    }

    /// <summary>The CTE's column names: the declared list, or failing that the body's own output names.</summary>
    private List<CatalogColumn> CteColumns(CommonTableExpression cte, BoundQuery body, SourceSpan span)
    {
        // An empty declared list means the body's own output names are used, and no count check
        // applies.
        if (cte.Columns.Count > 0 && cte.Columns.Count != body.Outputs.Count)
        {
            Report(SqlErrorCode.TypeMismatch, span,
                $"'{cte.Name.Value}' declares {cte.Columns.Count} column(s) and its body produces {body.Outputs.Count}");
            return null;
        }

        var columns = new List<CatalogColumn>(body.Outputs.Count);
        for (var i = 0; i < body.Outputs.Count; i++)
        {
            var name = cte.Columns.Count > 0 ? cte.Columns[i].Value : body.Outputs[i].Name;
            // Every column must end up with a name. An unnamed expression in the body needs either
            // an alias or a declared column list.
            if (string.IsNullOrEmpty(name))
            {
                Report(SqlErrorCode.UnnamedExpression, cte.Span,
                    $"column {i + 1} of '{cte.Name.Value}' has no name: give it an alias, or name the "
                    + "columns after the query's own name");
                return null;
            }
            // Positions are zero-based, following the body's output order.
            columns.Add(new CatalogColumn(name, AlnoVio.Primitives.PathId.None,
                body.Outputs[i].Value.Type, Ordinal: i));
        }
        return columns;
    }

    /// <summary>
    /// Splits a recursive CTE body into its non-recursive arms and its
    /// recursive arms.
    ///
    /// The body must be a UNION chain of ARMS, each arm a complete query; an
    /// arm is recursive when it refers to the CTE by name.
    /// </summary>
    private bool TrySplitRecursiveBody(CommonTableExpression cte, out List<QueryExpression> anchors,
        out List<QueryExpression> recursiveArms, out bool isAll)
    {
        anchors = new List<QueryExpression>();
        recursiveArms = new List<QueryExpression>();
        // The chain counts as UNION ALL only if every operator in it is ALL. For example, A UNION
        // ALL B UNION C gives false.
        isAll = true;

        var arms = new List<QueryExpression>();
        if (!FlattenUnionArms(cte.Body, arms, ref isAll, out var flattenError))
        {
            Report(SqlErrorCode.UnsupportedSyntax, cte.Span, flattenError);
            return false;
        }

        foreach (var arm in arms)
        {
            // An arm is recursive if the name appears anywhere in it, including inside a nested
            // subquery.
            if (QueryReferencesCte(arm, cte.Name.Value))
            {
                recursiveArms.Add(arm);
            }
            else
            {
                anchors.Add(arm);
            }
        }

        // With no anchor there are no rows to seed the first iteration and nothing to fix the
        // columns from.
        if (anchors.Count == 0)
        {
            Report(SqlErrorCode.UnsupportedSyntax, cte.Span,
                $"recursive CTE '{cte.Name.Value}' needs at least one non-recursive arm (the seed)");
            return false;
        }
        // WITH RECURSIVE with no self-reference never reaches here from BindCte, which checks
        // QueryReferencesCte first. This check covers other callers of the split.
        if (recursiveArms.Count == 0)
        {
            Report(SqlErrorCode.UnsupportedSyntax, cte.Span,
                $"WITH RECURSIVE was written but '{cte.Name.Value}' does not reference itself "
                + $"— use an ordinary WITH, or add a UNION arm that reads the CTE");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Flattens a left-leaning UNION chain into its arms, in order, and
    /// decides whether the chain is a pure UNION ALL.
    ///
    /// Any operator other than a set UNION inside the chain is an error.
    /// </summary>
    private static bool FlattenUnionArms(QueryExpression query, List<QueryExpression> arms,
        ref bool isAll, out string error)
    {
        error = null;
        // Parentheses are dropped at each level, so (A UNION B) UNION ALL C flattens to three
        // arms: A, B, C.
        query = UnwrapParens(query);

        if (query is SetOperationQuery setOp)
        {
            if (setOp.Operator != SetOperator.Union)
            {
                error = $"a recursive CTE may only combine arms with UNION or UNION ALL, "
                    + $"not {setOp.Operator.ToString().ToUpperInvariant()}";
                return false;
            }
            if (!setOp.IsAll)
            {
                isAll = false;
            }
            // Left is flattened before right, which keeps the arms in written order. If the left
            // side fails, the && skips the right side, so the left's error message is the one
            // returned.
            return FlattenUnionArms(setOp.Left, arms, ref isAll, out error)
                && FlattenUnionArms(setOp.Right, arms, ref isAll, out error);
        }

        arms.Add(query);
        return true;
    }

    private static QueryExpression UnwrapParens(QueryExpression query)
    {
        while (query is ParenthesizedQuery wrapped)
        {
            query = wrapped.Inner;
        }
        return query;
    }

    /// <summary>
    /// Whether a query references a CTE by its name anywhere in its FROM
    /// clause or its scalar subqueries.
    /// </summary>
    private static bool QueryReferencesCte(QueryExpression query, string cteName)
    {
        // A query that is neither a SELECT nor a set operation is treated as not referencing the
        // CTE.
        query = UnwrapParens(query);
        switch (query)
        {
            case SelectQuery select:
                if (select.From is not null)
                {
                    foreach (var source in select.From)
                    {
                        if (TableReferenceReferencesCte(source, cteName)) return true;
                    }
                }
                // A CTE may also be referenced from a scalar subquery nested in
                // the projection, the WHERE or the HAVING.
                return ExpressionTreeReferencesCte(select, cteName);
            case SetOperationQuery setOp:
                return QueryReferencesCte(setOp.Left, cteName) || QueryReferencesCte(setOp.Right, cteName);
            default:
                return false;
        }
    }

    private static bool TableReferenceReferencesCte(TableReference reference, string cteName)
    {
        switch (reference)
        {
            case NamedTableReference named:
                // Qualified names never match a CTE, and the name compares ignoring case.
                return named.Name.Parts.Count == 1
                    && string.Equals(named.Name.Name.Value, cteName, StringComparison.OrdinalIgnoreCase);
            case DerivedTableReference derived:
                return QueryReferencesCte(derived.Query, cteName);
            case JoinTableReference join:
                return TableReferenceReferencesCte(join.Left, cteName)
                    || TableReferenceReferencesCte(join.Right, cteName);
            case ApplyTableReference apply:
                return TableReferenceReferencesCte(apply.Left, cteName)
                    || TableReferenceReferencesCte(apply.Right, cteName);
            case ParenthesizedTableReference parenthesized:
                return TableReferenceReferencesCte(parenthesized.Inner, cteName);
            case FunctionTableReference:
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether any expression in a query's projection, WHERE or HAVING refers
    /// to the CTE by name — direct reference or through a scalar subquery.
    /// </summary>
    private static bool ExpressionTreeReferencesCte(SelectQuery select, string cteName)
    {
        foreach (var element in select.Elements)
        {
            if (ExpressionReferencesCte(element.Value, cteName)) return true;
        }
        if (select.Where is not null && ExpressionReferencesCte(select.Where, cteName)) return true;
        if (select.Having is not null && ExpressionReferencesCte(select.Having, cteName)) return true;
        return false;
    }

    /// <summary>
    /// Whether an expression contains a scalar subquery or EXISTS whose query
    /// references the CTE.
    /// </summary>
    private static bool ExpressionReferencesCte(Expression expression, string cteName)
    {
        switch (expression)
        {
            case ScalarSubqueryExpression scalar:
                return QueryReferencesCte(scalar.Query, cteName);
            case ExistsExpression exists:
                return QueryReferencesCte(exists.Subquery, cteName);
            // Only the subquery form of IN is searched. An IN with a value list falls to the
            // default case.
            case InExpression inExpr when inExpr.Subquery is not null:
                return QueryReferencesCte(inExpr.Subquery, cteName);
            case QuantifiedComparisonExpression quantified:
                return QueryReferencesCte(quantified.Subquery, cteName);
            case BinaryExpression binary:
                return ExpressionReferencesCte(binary.Left, cteName)
                    || ExpressionReferencesCte(binary.Right, cteName);
            case UnaryExpression unary:
                return ExpressionReferencesCte(unary.Operand, cteName);
            case ParenthesizedExpression paren:
                return ExpressionReferencesCte(paren.Inner, cteName);
            case FunctionCallExpression function:
                return function.Arguments.Any(a => ExpressionReferencesCte(a, cteName));
            case CaseExpression caseExpr:
                if (caseExpr.Operand is not null && ExpressionReferencesCte(caseExpr.Operand, cteName))
                    return true;
                foreach (var arm in caseExpr.Arms)
                {
                    if (ExpressionReferencesCte(arm.When, cteName)
                        || ExpressionReferencesCte(arm.Then, cteName))
                        return true;
                }
                return caseExpr.Else is not null && ExpressionReferencesCte(caseExpr.Else, cteName);
            default:
                return false;
        }
    }

    /// <summary>
    /// Binds a reference to a view. SELECT on the view itself is required, and
    /// the view's body is bound afresh, in a fresh scope, as the source's query.
    /// </summary>
    private BoundFromItem BindView(CatalogView view, NamedTableReference reference)
    {
        // A view defined in terms of itself — directly, or around a cycle that
        // returns to it — would try to inline into an infinite query. It is
        // reported by the view's name and the path taken to reach it.

        if (_expanding.Any(v => ReferenceEquals(v, view)))
        {
            Report(SqlErrorCode.UnsupportedSyntax, reference.Name.Span,
                $"'{view.QualifiedName}' is defined in terms of itself, through "
                + string.Join(" -> ", _expanding.Select(v => v.QualifiedName)));
            return null;
        }

        // The privilege on the view itself.

        _required.Add(new RequiredPrivilege(view, PrivilegeFlags.Select, reference.Name.Span));

        // The body is bound in a fresh scope.

        var saved = _scope;
        _scope = new Scope(parent: null);
        _expanding.Add(view);
        BoundQuery body;
        try
        {
            body = BindQueryExpression(view.Body);
        }
        finally
        {
            // Entries are pushed and popped in pairs, so the last entry is always this view, even
            // when binding throws.
            _expanding.RemoveAt(_expanding.Count - 1);
            _scope = saved;
        }

        if (body is null)
        {
            return null;
        }

        var columns = ViewColumns(view, body, reference);
        if (columns is null)
        {
            return null;
        }

        var index = _nextSourceIndex++;
        var name = reference.Alias?.Value ?? view.Name;

        // A view has no base row of its own to reference into, and no rows to
        // write through: its rows are what its definition computes.

        var source = new BoundSource(index, name, Table: null, columns, reference.Temporal, Query: body);
        CurrentSources.Add(source);
        return new BoundFromSource(source);
    }

    /// <summary>
    /// The column names a view presents: the declared list, or failing that the
    /// body's own output names.
    /// </summary>
    private List<CatalogColumn> ViewColumns(CatalogView view, BoundQuery body, NamedTableReference reference)
    {
        var declared = view.Columns;
        if (declared.Count > 0 && declared.Count != body.Outputs.Count)
        {
            Report(SqlErrorCode.WrongArgumentCount, reference.Name.Span,
                $"'{view.QualifiedName}' declares {declared.Count} column(s) and its body produces {body.Outputs.Count}");
            return null;
        }

        var columns = new List<CatalogColumn>(body.Outputs.Count);
        for (var position = 0; position < body.Outputs.Count; position++)
        {
            var type = body.Outputs[position].Value.Type;
            var name = declared.Count > 0 ? declared[position].Name : body.Outputs[position].Name;
            if (string.IsNullOrEmpty(name))
            {
                Report(SqlErrorCode.ExpectedName, reference.Name.Span,
                    $"column {position + 1} of '{view.QualifiedName}' has no name — alias it in the view's "
                    + "body, or name it in the column list after the view's name");
                // Binding continues under a placeholder name so that the remaining columns are
                // still checked. For example, an unnamed third column becomes "#2".
                name = $"#{position}";
            }
            // The error is reported, but the column is still added with its Variant type.
            if (type.Kind == SqlTypeKind.Variant)
            {
                Report(SqlErrorCode.TypeMismatch, reference.Name.Span,
                    $"column '{name}' of '{view.QualifiedName}' is {SqlTypeKind.Variant}, and a view's "
                    + "columns must have concrete types — write a cast in the view's body");
            }

            columns.Add(new CatalogColumn(name, default(PathId), type, position));
        }

        return columns;
    }

    /// <summary>One query's name-resolution frame; a nested query's frame points to its enclosing one.</summary>
    private sealed class Scope
    {
        public Scope(Scope parent)
        {
            Parent = parent;
            // Each frame starts with empty lists. Sources bound into a frame never leak into its
            // parent.
            Sources = new List<BoundSource>();
            JoinConditions = new List<BoundExpression>();
            // This holds source indices, not sources.
            NullExtended = new HashSet<int>();
        }

        public Scope Parent { get; }

        /// <summary>The sources of this query's FROM list.</summary>
        public List<BoundSource> Sources { get; }

        /// <summary>The join conditions bound for this query.</summary>
        public List<BoundExpression> JoinConditions { get; }

        /// <summary>Sources on the non-preserved side of an OUTER join.</summary>
        public HashSet<int> NullExtended { get; }
    }

    // ---- guards binding the base columns a view's own columns denote ---- //

    /// <summary>
    /// A view source's column names, each paired with the base column it denotes.
    /// </summary>
    internal readonly record struct ViewGuard(
        int SourceIndex,
        IReadOnlyList<(string Column, string Base)> Columns)
    {
        /// <summary>The base column a written name denotes.</summary>
        public string BaseColumnFor(string written) => UpdatableView.BaseColumnFor(Columns, written);
    }
}
