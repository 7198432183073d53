using AlnoVio.Indexing;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using ColumnDirection = AlnoVio.Sql.Ast.SortDirection;
using KeyDirection = AlnoVio.Indexing.SortDirection;

namespace AlnoVio.Execution;

/// <summary>
/// Translates an index's declared column directions into the tree's key
/// directions.
/// </summary>
public static class IndexDirections
{
    /// <summary>
    /// The index's directions, or <c>null</c> when no key column is
    /// descending.
    /// </summary>
    public static IReadOnlyList<KeyDirection>? Of(CatalogIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        bool anyDescending = false;
        // If every column is ascending the result is null. For example, (a ASC, b ASC) gives null,
        // while (a ASC, b DESC) gives [Ascending, Descending].
        foreach ((_, ColumnDirection direction) in index.Columns)
        {
            if (direction == ColumnDirection.Descending)
            {
                anyDescending = true;
                break;
            }
        }
        if (!anyDescending)
        {
            return null;
        }
        // The array has the same length and order as the index's columns.
        KeyDirection[] directions = new KeyDirection[index.Columns.Count];
        for (int position = 0; position < index.Columns.Count; position++)
        {
            directions[position] = index.Columns[position].Direction == ColumnDirection.Descending
                ? KeyDirection.Descending : KeyDirection.Ascending;
        }
        return directions;
    }
}
