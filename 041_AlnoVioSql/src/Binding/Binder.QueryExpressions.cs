using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Resolves the names in a parsed statement, assigns types, and works out which plan it needs.
/// </summary>
public sealed partial class Binder
{
    private BoundFromItem? BindPivot(PivotTableReference pivot)
    {
        var outer = _scope;
        // The source is bound in a fresh scope with no parent, so it cannot see outer names, and
        // the outer scope comes back in the finally. This binding only supplies the source's
        // column names, because the source is bound again inside the rewritten derived table.
        _scope = new Scope(null);
        BoundFromItem? source;
        try { source = BindTableReference(pivot.Source); }
        finally { _scope = outer; }
        if (source is null) return null;

        var columns = source.Sources.SelectMany(s => s.Columns).ToList();
        if (columns.Count == 0) { Report(SqlErrorCode.UnsupportedSyntax, pivot.Span, "PIVOT needs a source with columns"); return null; }

        var functionName = pivot.Aggregate.Name.Name.Value;
        if (!BuiltInFunctions.TryLookup(functionName, out var signature) || !signature.IsAggregate)
        {
            Report(SqlErrorCode.UnsupportedSyntax, pivot.Aggregate.Span, $"PIVOT requires an aggregate such as SUM, COUNT, AVG, MIN or MAX, not '{functionName}'");
            return null;
        }
        if (pivot.Aggregate.IsDistinct)
        {
            Report(SqlErrorCode.UnsupportedSyntax, pivot.Aggregate.Span, "DISTINCT inside a PIVOT aggregate is not implemented");
            return null;
        }

        // Pivoting rewrites to a grouped query over the original source: group by the
        // columns other than the pivot column and the aggregate argument; for each
        // pivot value, SUM(CASE WHEN pivot = value THEN argument END). COUNT(*) needs
        // no aggregate argument and uses CASE WHEN ... THEN 1 END.
        string? argumentName = null;
        Expression? argument = null;
        var argumentIsStar = false;
        // COUNT() with no arguments is treated like COUNT(*). Any other aggregate needs a column.
        if (pivot.Aggregate.Arguments.Count == 0 || (pivot.Aggregate.Arguments.Count == 1 && pivot.Aggregate.Arguments[0] is StarExpression))
        {
            if (signature.Function != BuiltInFunction.Count)
            {
                Report(SqlErrorCode.WrongArgumentCount, pivot.Aggregate.Span, $"{functionName} over a pivot needs a column argument");
                return null;
            }

            argumentIsStar = true;
            argument = new StarExpression(pivot.Aggregate.Span, null);
        }
        else if (pivot.Aggregate.Arguments.Count == 1 && pivot.Aggregate.Arguments[0] is ColumnReference column)
        {
            argumentName = column.Name.Name.Value;
            argument = column;
        }
        else
        {
            Report(SqlErrorCode.UnsupportedSyntax, pivot.Aggregate.Span, "PIVOT's aggregate argument must be a column or * (for COUNT)");
            return null;
        }

        var pivotColName = pivot.PivotColumn.Name.Value;
        if (!columns.Any(c => string.Equals(c.Name, pivotColName, StringComparison.OrdinalIgnoreCase)))
        {
            Report(SqlErrorCode.UnknownColumn, pivot.PivotColumn.Span, $"there is no column '{pivotColName}' to pivot on");
            return null;
        }
        if (argumentName is not null && !columns.Any(c => string.Equals(c.Name, argumentName, StringComparison.OrdinalIgnoreCase)))
        {
            Report(SqlErrorCode.UnknownColumn, pivot.Aggregate.Span, $"there is no column '{argumentName}' for the pivot aggregate");
            return null;
        }

        // Every column other than the pivot column and the aggregate argument becomes a grouping
        // key. For example, a source (region, quarter, amount) with SUM(amount) FOR quarter IN
        // ('Q1' AS q1, 'Q2' AS q2) groups by region and outputs region, q1, q2.
        var grouping = columns.Where(c => !string.Equals(c.Name, pivotColName, StringComparison.OrdinalIgnoreCase) && (argumentName is null || !string.Equals(c.Name, argumentName, StringComparison.OrdinalIgnoreCase))).ToList();

        // The rewritten query has a single FROM item under this alias, so its columns are
        // referenced by bare name.
        var sourceAlias = new NamePart("_pivot_src", false);
        var sourceDerived = SourceAsDerived(pivot.Source, source, sourceAlias);
        var elements = new List<SelectElement>();
        var groupExpressions = new List<Expression>();
        foreach (var column in grouping)
        {
            var reference = new ColumnReference(pivot.Span, new ObjectName(pivot.Span, [new NamePart(column.Name, false)]));
            elements.Add(new SelectElement(pivot.Span, reference, null));
            groupExpressions.Add(reference);
        }

        var pivotReference = new ColumnReference(pivot.PivotColumn.Span, new ObjectName(pivot.PivotColumn.Span, [new NamePart(pivotColName, false)]));
        foreach (var value in pivot.Values)
        {
            var condition = new BinaryExpression(value.Span, BinaryOperator.Equal, pivotReference, value.Value);
            // COUNT ignores NULLs, so COUNT(CASE WHEN ... THEN 1 ELSE NULL END)
            // values are the number of matching rows, which is what's wanted.
            var thenValue = argumentIsStar ? (Expression)new LiteralExpression(value.Span, ElvitiaValue.FromInt64(1)) : argument!;
            var casewhen = new CaseExpression(value.Span, null, [new CaseArm(value.Span, condition, thenValue)], null);
            // The user's aggregate name is reused, so MIN or MAX over the CASE behaves the same
            // way as SUM.
            var aggregate = new FunctionCallExpression(value.Span, pivot.Aggregate.Name, [casewhen], false);
            elements.Add(new SelectElement(value.Span, aggregate, new NamePart(value.ColumnName, true)));
        }

        // With no grouping columns there is no GROUP BY, so the whole source aggregates to a
        // single row.
        var grouped = new SelectQuery(pivot.Span, elements, false, null, [sourceDerived], null, groupExpressions.Count > 0 ? groupExpressions : null, null);
        var derivedForExtraction = new DerivedTableReference(pivot.Span, grouped, pivot.Alias, null, null, null, null);
        return BindDerivedTable(derivedForExtraction, false);
    }

    private BoundFromItem? BindUnpivot(UnpivotTableReference unpivot)
    {
        var outer = _scope;
        _scope = new Scope(null);
        BoundFromItem? source;
        try { source = BindTableReference(unpivot.Source); }
        finally { _scope = outer; }
        if (source is null) return null;

        var columns = source.Sources.SelectMany(s => s.Columns).ToList();
        var unpivotNames = unpivot.Columns.Select(c => c.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var column in unpivot.Columns)
        {
            if (!columns.Any(c => string.Equals(c.Name, column.Value, StringComparison.OrdinalIgnoreCase)))
            {
                Report(SqlErrorCode.UnknownColumn, unpivot.Span, $"there is no column '{column.Value}' to unpivot");
                return null;
            }
        }

        // Kept columns pass through unchanged into every arm. The test uses the set's
        // case-insensitive comparer, so it matches the existence check above.
        var kept = columns.Where(c => !unpivotNames.Contains(c.Name)).ToList();
        // Equal names would give the output two columns with the same name.
        if (string.Equals(unpivot.ValueColumn.Value, unpivot.NameColumn.Value, StringComparison.OrdinalIgnoreCase))
        {
            Report(SqlErrorCode.UnsupportedSyntax, unpivot.Span, "UNPIVOT's value column and name column must be different names");
            return null;
        }

        QueryExpression? union = null;
        var sourceAlias = new NamePart("_unpivot_src", false);

        // Each unpivoted column becomes one row per source row: UNION ALL of SELECT <kept>, '<colname>' AS <name>, <colname> AS <value> (NULL values dropped).
        var sourceDerived = SourceAsDerived(unpivot.Source, source, sourceAlias);
        foreach (var column in unpivot.Columns)
        {
            var elements = new List<SelectElement>();
            foreach (var keep in kept)
            {
                elements.Add(new SelectElement(unpivot.Span, new ColumnReference(unpivot.Span, new ObjectName(unpivot.Span, [new NamePart(keep.Name, false)])), null));
            }

            elements.Add(new SelectElement(unpivot.Span, new LiteralExpression(unpivot.Span, ElvitiaValue.FromString(column.Value)), unpivot.NameColumn));
            elements.Add(new SelectElement(unpivot.Span, new ColumnReference(unpivot.Span, new ObjectName(unpivot.Span, [new NamePart(column.Value, false)])), unpivot.ValueColumn));

            var filter = new IsNullExpression(unpivot.Span, new ColumnReference(unpivot.Span, new ObjectName(unpivot.Span, [new NamePart(column.Value, false)])), true);

            var slice = new SelectQuery(unpivot.Span, elements, false, null, [sourceDerived], filter, null, null);
            // The arms are chained left-deep with UNION ALL, so a source row contributes one row
            // per non-null unpivoted column. For example, (id, q1, q2) unpivoted on q1 and q2
            // gives up to two rows per id. The value columns' types are unified by
            // BindSetOperation, and the names come from the first arm.
            union = union is null ? slice : new SetOperationQuery(unpivot.Span, SetOperator.Union, union, slice, true);
        }

        var derivedForExtraction = new DerivedTableReference(unpivot.Span, union!, unpivot.Alias, null, null, null, null);
        return BindDerivedTable(derivedForExtraction, false);
    }

    /// <summary>Wraps a PIVOT/UNPIVOT source in a derived table under <paramref name="alias"/>, listing its columns when the source is a single table-like item.</summary>
    private static DerivedTableReference SourceAsDerived(TableReference original, BoundFromItem bound, NamePart alias)
    {
        // Table-like items list their bound columns explicitly. Anything else falls through to
        // SELECT *.
        if (original is NamedTableReference or DerivedTableReference or FunctionTableReference or ParenthesizedTableReference)
        {
            var elements = bound.Sources.SelectMany(s => s.Columns).Select(c => new SelectElement(original.Span, new ColumnReference(original.Span, new ObjectName(original.Span, [new NamePart(c.Name, false)])), null)).ToList();
            var query = new SelectQuery(original.Span, elements, false, null, [original], null, null, null);
            return new DerivedTableReference(original.Span, query, alias, null, null, null, null);
        }

        // Anything else, such as a join, is wrapped as SELECT * over the source.
        var star = new SelectElement(original.Span, new StarExpression(original.Span, null), null);
        var wrapper = new SelectQuery(original.Span, [star], false, null, [original], null, null, null);
        return new DerivedTableReference(original.Span, wrapper, alias, null, null, null, null);
    }

    /// <summary>
    /// Binds the <c>SELECT</c> arm of a query expression, and the <c>UNION</c> of two of them.
    /// </summary>
    /// <remarks>
    /// A bare <see cref="SelectQuery"/> is the common case and costs nothing. A set operation is
    /// bound arm by arm, and each arm is bound in a scope of its own: an arm can't see what the
    /// other arm brought into scope, and anything it did bring into scope has to go when it ends.
    /// </remarks>
    private BoundQuery? BindQueryExpression(QueryExpression query)
    {
        switch (query)
        {
            case SelectQuery select: return BindQuery(select);
            case ParenthesizedQuery parenthesised: return BindQueryExpression(parenthesised.Inner);
            case SetOperationQuery operation: return BindSetOperation(operation);
        }

        // Other query-expression kinds report an error and yield null.
        Report(SqlErrorCode.UnsupportedSyntax, query.Span, $"{query.GetType().Name} is recognised but not bound yet");
        return null;
    }

    private BoundQuery? BindSetOperation(SetOperationQuery operation)
    {
        // Both arms are bound before the null check, so errors in each arm are reported.
        var left = BindArm(operation.Left);
        var right = BindArm(operation.Right);
        if (left is null || right is null) return null;

        if (left.Outputs.Count != right.Outputs.Count)
        {
            Report(SqlErrorCode.WrongArgumentCount, operation.Span, $"the arms of {Describe(operation)} produce {left.Outputs.Count} and {right.Outputs.Count} columns, and they have to match");
            return null;
        }

        // The columns are unified positionally, and a set operation takes its names from the
        // left arm. Each output refers to its slot by position.
        var outputs = new List<BoundOutputColumn>(left.Outputs.Count);
        for (var i = 0; i < left.Outputs.Count; i++)
        {
            var unified = TypeSystem.Unify(left.Outputs[i].Value.Type, right.Outputs[i].Value.Type);
            if (unified is null)
            {
                Report(SqlErrorCode.AmbiguousOverload, operation.Span, $"column {i + 1} of {Describe(operation)} is {left.Outputs[i].Value.Type} on one side and {right.Outputs[i].Value.Type} on the other, with no common type");
                // After the report, the column takes Variant so the remaining columns are still
                // checked.
                unified = SqlType.Variant;
            }

            // The column name comes from the left arm, and the slot index is the column's
            // position.
            outputs.Add(new BoundOutputColumn(left.Outputs[i].Name, new BoundSlotReference(operation.Span, unified.Value, i)));
        }

        return new BoundSetOperation(operation.Span, outputs, operation.Operator, left, right, operation.IsAll);
    }

    /// <summary>
    /// Gives a set-operation arm its own scope to bind in, and discards it afterwards.
    /// </summary>
    /// <remarks>
    /// The arm's scope shares the current scope's parent, so it sees the outer names but not
    /// what the other arm brought into scope; the current scope is restored when the arm is done.
    /// </remarks>
    private BoundQuery? BindArm(QueryExpression arm)
    {
        var outer = _scope;
        // The arm's scope is a sibling of the current one, not a child. Names the other arm
        // declares are therefore invisible, while enclosing names stay reachable.
        _scope = new Scope(outer.Parent);
        try { return BindQueryExpression(arm); }
        finally { _scope = outer; }
    }

    private static string Describe(SetOperationQuery operation) => operation.IsAll ? $"{operation.Operator} ALL" : operation.Operator.ToString();

    private BoundExpression BindSubquery(SourceSpan span, QueryExpression query, SubqueryKind kind, BoundExpression? operand, bool isNegated, IReadOnlyList<OrderByItem>? orderBy = null, Expression? offset = null, Expression? fetch = null)
    {
        // Unwrap returns null for a set operation, even one inside parentheses.
        var select = Unwrap(query);
        if (select is null)
        {
            // Only a SELECT, possibly inside parentheses, can be a subquery.
            Report(SqlErrorCode.UnsupportedSyntax, query.Span, "a set operation cannot be used as a subquery yet");
            return Invalid(span);
        }

        // The subquery's scope is a child of the current scope, so references to outer names
        // resolve as correlated ones. The finally pops back to the parent.
        _scope = new Scope(_scope);
        BoundSelect bound;
        try
        {
            bound = BindQuery(select);
            if (orderBy is not null || offset is not null || fetch is not null)
            {
                // BindOrderBy leaves its keys in _orderBy; the outer query's keys are saved
                // and restored once the subquery's have been taken.
                IReadOnlyList<BoundSortKey>? orderKeys = null;
                if (orderBy is not null)
                {
                    var outerOrderBy = _orderBy;
                    // BindOrderBy overwrites _orderBy, so the outer value is held here and put
                    // back right after the subquery's keys are read.
                    BindOrderBy(orderBy, bound);
                    orderKeys = _orderBy;
                    _orderBy = outerOrderBy;
                }

                // OFFSET and FETCH are bound while the subquery's scope is still current.
                bound = bound with
                {
                    OrderBy = orderKeys,
                    Offset = offset is null ? null : BindExpression(offset),
                    Fetch = fetch is null ? null : BindExpression(fetch),
                };
            }
        }
        finally { _scope = _scope.Parent!; }

        // This is reported without stopping. EXISTS accepts any number of columns.
        if (kind != SubqueryKind.Exists && bound.Outputs.Count != 1)
        {
            Report(SqlErrorCode.WrongArgumentCount, query.Span, $"a subquery used as a value must produce one column, and this one produces {bound.Outputs.Count}");
        }

        // EXISTS and IN yield a boolean; a scalar subquery's value is unknown when its
        // query yields no row.
        var resultType = kind == SubqueryKind.Scalar
            ? bound.Outputs.Count == 1 ? bound.Outputs[0].Value.Type.WithNullability(true) : SqlType.Variant
            : new SqlType(SqlTypeKind.Boolean, IsNullable: true);

        // The operand is converted to the type it shares with the subquery's column, so the
        // comparison is between equal types. Without a common type, the operand is left as it is
        // after the report.
        if (kind == SubqueryKind.In && operand is not null && bound.Outputs.Count == 1)
        {
            var unified = TypeSystem.Unify(operand.Type, bound.Outputs[0].Value.Type);
            if (unified is null)
            {
                Report(SqlErrorCode.AmbiguousOverload, span, $"{operand.Type} cannot be compared with {bound.Outputs[0].Value.Type}");
            }
            else operand = Convert(operand, unified.Value);
        }

        return new BoundSubquery(span, resultType, kind, bound, operand, isNegated);
    }

    /// <summary>
    /// The <c>SELECT</c> half of a query expression, or <c>null</c> if it's something else
    /// (a set operation or a parenthesised query expression).
    /// </summary>
    /// <remarks>
    /// Parentheses are looked through, down to the <c>SELECT</c> at the bottom of them.
    /// </remarks>
    private static SelectQuery? Unwrap(QueryExpression query) => query switch
    {
        SelectQuery select => select,
        ParenthesizedQuery parenthesised => Unwrap(parenthesised.Inner),
        _ => null,
    };

    private void DeclareCte(CommonTableExpression cte)
    {
        // Each entry records its declaration index. TryAdd leaves the first declaration in place,
        // so a duplicate name is only reported.
        if (!_ctes.TryAdd(cte.Name.Value, (_ctes.Count, cte)))
        {
            Report(SqlErrorCode.UnsupportedSyntax, cte.Span, $"this WITH clause declares '{cte.Name.Value}' more than once");
        }
    }
}
