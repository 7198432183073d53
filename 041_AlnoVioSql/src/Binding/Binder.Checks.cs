using System.Collections.Immutable;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

public sealed partial class Binder
{
    /// <summary>
    /// Binds a table's CHECK condition, which may name only that table's own
    /// columns — a constraint that reached into another table could not be
    /// evaluated against one row, which is what it exists to do.
    /// </summary>
    /// <remarks>
    /// The table is the only source, so the condition is bound as the WHERE
    /// of a query over it.
    /// </remarks>
    public BoundStatement BindCheck(CatalogTable table, Ast.Expression condition)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(condition);

        // No alias: the table is the only source here, under its own name.
        var source = new BoundSource(_nextSourceIndex++, table.Name, table, table.Columns, null);
        CurrentSources.Add(source);

        // The condition goes through the same predicate binding as a WHERE, with the clause named
        // CHECK. No join conditions exist, so that list is empty.
        var predicate = BindPredicate(condition, "CHECK");
        return Finish(new BoundSelect(
            condition.Span,
            [.. CurrentSources],
            Array.Empty<BoundOutputColumn>(),
            Array.Empty<BoundExpression>(),
            predicate,
            GroupBy: null,
            Having: null,
            IsDistinct: false,
            Top: null,
            From: new BoundFromSource(source)));
    }

    /// <summary>
    /// Binds a column's DEFAULT expression over its table, coerced to the
    /// column's own type.
    /// </summary>
    public BoundStatement BindDefault(CatalogTable table, CatalogColumn column)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(column);

        // A missing default throws instead of reporting a diagnostic, because the caller chose the
        // column.
        var expression = column.Default
            ?? throw new ArgumentException(
                $"'{column.Name}' has no default to bind", nameof(column));

        // No alias, the same as BindCheck.
        var source = new BoundSource(_nextSourceIndex++, table.Name, table, table.Columns, null);
        CurrentSources.Add(source);

        // Coercing to the column's type makes the single output match the column it fills.
        var bound = Coerce(BindExpression(expression), column, expression.Span);
        return Finish(new BoundSelect(
            expression.Span,
            [.. CurrentSources],
            new[] { new BoundOutputColumn(column.Name, bound) },
            Array.Empty<BoundExpression>(),
            Where: null,
            GroupBy: null,
            Having: null,
            IsDistinct: false,
            Top: null,
            From: new BoundFromSource(source)));
    }
}
