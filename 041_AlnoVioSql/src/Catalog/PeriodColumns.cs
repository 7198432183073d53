using System;
using System.Collections.Generic;

using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// The two columns a <c>WITH (SYSTEM_VERSIONING = ON)</c> table carries: where each row's validity period begins and ends.
/// </summary>
/// <remarks>
/// They are ordinary catalogue columns, distinguished only by name.
/// <para>
/// An open period is <see cref="Never" /> rather than a sentinel kept out of the column: the order
/// comparison that closes a period is the same comparison every predicate uses, so
/// <c>WHERE sys_end = '9999-12-31 23:59:59.999999 +00:00'</c> already means what it says, and a table with no history answers
/// it with every row.
/// </para>
/// </remarks>
public static class PeriodColumns
{
    /// <summary>The column where a row's validity period begins.</summary>
    public const string Start = "sys_start";
    /// <summary>The column where a row's validity period ends.</summary>
    public const string End = "sys_end";

    /// <summary>Columns beyond the ones declared.</summary>
    public const int Count = 2;

    /// <summary>A period that has not closed. The instant a clock cannot produce.</summary>
    public static readonly DateTimeOffset Never = DateTimeOffset.MaxValue;

    /// <summary>The declaration's columns, then the two a versioned table adds to hold them.</summary>
    public static IReadOnlyList<CatalogColumn> For(CatalogTable table)
    {
        // Nothing here checks for a clash; a table whose columns already use either reserved name
        // would get that name twice.
        ArgumentNullException.ThrowIfNull(table);

        var columns = new List<CatalogColumn>(table.Columns.Count + 2);
        // Declared columns come first and keep their ordinals; the period columns only follow
        // them.
        columns.AddRange(table.Columns);

        // The period columns take the ordinals right after the declared count: with 3 declared
        // columns, sys_start gets 3 and sys_end 4. Neither has a stored path.
        columns.Add(new(Start, PathId.None, new(SqlTypeKind.DateTimeOffset, true, 0, 0, 0, 0, null), table.Columns.Count,
            null, false, null, false, 1L, 1L));
        columns.Add(new(End, PathId.None, new(SqlTypeKind.DateTimeOffset, true, 0, 0, 0, 0, null), table.Columns.Count + 1,
            null, false, null, false, 1L, 1L));

        return columns;
    }

    /// <summary>
    /// The name of a column already answering to either reserved name, or <c>null</c>.
    /// </summary>
    public static string? ClashIn(CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        foreach (var column in table.Columns)
        {
            // Compared ignoring case, so SYS_END clashes too; the first clash in column order is
            // returned, spelled as declared.
            if (string.Equals(column.Name, Start, StringComparison.OrdinalIgnoreCase)
                || string.Equals(column.Name, End, StringComparison.OrdinalIgnoreCase))
            {
                return column.Name;
            }
        }

        return null;
    }
}
