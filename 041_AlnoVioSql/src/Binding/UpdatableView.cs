using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// Whether a view's body is shaped so writes through it have one unambiguous meaning:
/// one projection of plain columns over one base table, with no grouping, distinct, top
/// or combination.
/// </summary>
/// <remarks>
/// <para>
/// This names the set it accepts — single base table, no joins, no aggregates,
/// column-reference projection. Anything wider is refused with the reason it is wider,
/// because a write through a grouped or joined view has no single slot to land in, and
/// the database does not guess.
/// </para>
/// </remarks>
public static class UpdatableView
{
    /// <summary>
    /// The updatability analysis: the base table, the view body's filter to merge into a
    /// rewritten writer, and each exposed column name paired with the column it names in
    /// that base table. Null when the view does not qualify (with the reason).
    /// </summary>
    public static (CatalogTable Base, Expression? BodyFilter,
        IReadOnlyList<(string Exposure, string BaseColumn)> Columns)? Resolve(
        CatalogView view, SqlCatalog catalog, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(catalog);
        refusal = null;
        if (view.Body is not SelectQuery body)
        {
            refusal = $"'{view.QualifiedName}' combines queries, so a row through it has no single row behind it";
            return null;
        }
        if (body.IsDistinct || body.Top is not null || body.GroupBy is not null || body.Having is not null)
        {
            refusal = $"'{view.QualifiedName}' aggregates, groups, distincts or tops, "
                + "so a row through it has no single row behind it to write to";
            return null;
        }
        // The list pattern needs exactly one FROM item, and it must be a named table. Joins and
        // derived tables fail here.
        if (body.From is not [NamedTableReference base0])
        {
            refusal = $"'{view.QualifiedName}' reads more than one source, "
                + "so a write through it would not say which one it meant";
            return null;
        }
        // A name that resolves to a view rather than a table is refused, so views over views are
        // not mapped through.
        if (!catalog.TryResolve(base0.Name, out var inner) || inner is not CatalogTable innerTable)
        {
            refusal = $"'{view.QualifiedName}' does not read a table this database has";
            return null;
        }
        // Every element is checked first, so the cast in the mapping loop below cannot fail.
        foreach (var element in body.Elements)
        {
            if (element.Value is not ColumnReference)
            {
                refusal = $"'{view.QualifiedName}' projects something that is not a column, which cannot be assigned to";
                return null;
            }
        }

        // The view's exposed name and the column each exposure draws from in the base
        // table. The pairing comes from projection order: the view's declared column
        // list first, then the body's alias, then the column's own name.
        var columns = new List<(string Exposure, string BaseColumn)>(body.Elements.Count);
        for (int i = 0; i < body.Elements.Count; i++)
        {
            var element = body.Elements[i];
            // Only the column's own name is kept; any qualifier is dropped.
            var read = ((ColumnReference)element.Value).Name.Name.Value;
            // Worked example: a view declared (a, b) over "SELECT x AS y, z" exposes a→x and b→z.
            // Undeclared, it exposes y→x and z→z.
            var exposed = i < view.Columns.Count ? view.Columns[i].Name : element.Alias?.Value ?? read;
            columns.Add((Exposure: exposed, BaseColumn: read));
        }
        // The body's WHERE goes back so a rewritten writer can AND it in and reach only the rows
        // the view shows.
        return (innerTable, body.Where, columns);
    }

    /// <summary>
    /// The base column a view's own column name refers to, matching exposure names
    /// ASCII-ignore-case; null when the name is not one the view exposes.
    /// </summary>
    public static string? BaseColumnFor(
        IReadOnlyList<(string Exposure, string BaseColumn)> columns, string written)
    {
        // With duplicate exposure names, the first in projection order wins.
        foreach (var pair in columns)
            if (SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(pair.Exposure, written))
                return pair.BaseColumn;
        return null;
    }

    /// <summary>
    /// What the two things mean as one: the AND of whichever of the two is present,
    /// which is the body's WHERE clause meeting the writing statement's.
    /// </summary>
    public static Expression? And(Expression? left, Expression? right)
        => (left, right) switch
        {
            (null, null) => null,
            (null, _) => right,
            (_, null) => left,
            _ => new BinaryExpression(left.Span, BinaryOperator.And, left, right)
        };
}
