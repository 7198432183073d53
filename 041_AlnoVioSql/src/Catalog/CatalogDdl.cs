using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// Turns a catalogued table back into the <c>CREATE TABLE</c> it was made from.
///
/// <para>
/// The catalog holds far more than column names and types: collations, computed columns, defaults, identity specifications, the indexing policy, foreign keys. All of that is carried into the
/// statement built here.
/// </para>
/// <para>
/// What this is not is a faithful reproduction of the original statement. Formatting, quoting, the order constraints were written in, and keywords are gone; constraints arrive after the columns because the
/// catalog no longer knows where they sat. A definition built from this therefore never compares by text.
/// </para>
/// </summary>
public static class CatalogDdl
{
    /// <summary>
    /// The <c>CREATE</c> statement that would make <paramref name="table" />.
    /// </summary>
    /// <remarks>
    /// A foreign key points at a table, and the statement names that table: <see cref="CatalogForeignKey" /> records the catalog's numbering, never the name, because a name is a statement's property and
    /// <c>ALTER TABLE...RENAME</c> moves the object without touching the constraints that reference it. Resolving the reference is the caller's business, since the table's home stream is not reachable from here; an
    /// unresolvable one is refused rather than written out as a different key.
    /// </remarks>
    public static CreateTableStatement CreateStatementFor(
        CatalogTable table,
        Func<ObjectId, CatalogTable>? resolve = null)
    {
        ArgumentNullException.ThrowIfNull(table);

        var elements = new List<TableElement>();

        // Sorted by ordinal so the statement declares columns in position order, whatever order
        // the catalog list holds them in.
        foreach (var column in table.Columns.OrderBy(static column => column.Ordinal))
        {
            // Matched by reference, not by name: only the instance the table holds as its document
            // column becomes the hidden column, and none of its type, default or collation is
            // written.
            elements.Add(ReferenceEquals(table.DocumentColumn, column)
                // The hidden column is reserved the moment a document table exists, whether or not anything is stored.
                ? new DocumentColumnDefinition(default, Name(column.Name))
                : ColumnFor(table, column));
        }

        // A single-column key is carried on the column by `ColumnFor`, where `PRIMARY KEY` keeps it
        // differing from `UNIQUE` at all; a composite one is a constraint either way, and named when it had a name.
        var primaryKey = table.PrimaryKey;

        // A key with no columns passes neither this test nor the one in ColumnFor, so nothing is
        // written for it.
        if (primaryKey is not null && primaryKey.Columns.Count > 1)
        {
            // Each key column keeps its stored sort direction.
            elements.Add(new TableConstraint(
                default,
                Name(primaryKey.Name),
                ConstraintKind.PrimaryKey,
                primaryKey.Columns.Select(static column => new IndexColumn(default, Name(column.Item1), column.Item2)).ToList()));
        }

        foreach (var check in table.Checks)
        {
            // A check names no columns; its stored condition is the whole constraint.
            elements.Add(new TableConstraint(default, Name(check.Name), ConstraintKind.Check, Array.Empty<IndexColumn>(), check.Condition));
        }

        // A table with no foreign keys may hold null here, which writes nothing.
        foreach (var foreignKey in table.ForeignKeys ?? [])
        {
            elements.Add(ForeignKeyFor(table, foreignKey, resolve));
        }

        // With no indexing policy the options are null, so the statement gets no WITH clause at
        // all rather than an empty one.
        return new CreateTableStatement(default, Qualified(table.Schema, table.Name), table.IsCollection, elements, OptionsFor(table));
    }

    /// <summary>
    /// A table constraint for one foreign key.
    /// </summary>
    /// <remarks>
    /// The paths are written out as the referencing columns they name, and <see cref="CatalogColumn.Name" /> carries no quoting: a column called <c>Order</c> built from <c>[Order]</c> would come back as the keyword,
    /// which does not lex as a name, so every name is written quoted. A path may belong to a retired column that still anchors a reference, so retired columns are looked up too; a path no column
    /// answers to is refused rather than written out as a column the definition has to invent.
    /// </remarks>
    private static TableConstraint ForeignKeyFor(CatalogTable table, CatalogForeignKey foreignKey, Func<ObjectId, CatalogTable>? resolve)
    {
        // With no resolver every foreign key is refused, so a table that has any needs one.
        var referenced = resolve?.Invoke(foreignKey.ReferencedObject);

        if (referenced is null)
        {
            // No name to write without the table, and no table to name.
            // Writing the definition back out without the constraint would build a table that accepts rows the original refused; a silent weakening is the failure this exists to prevent.
            throw new InvalidOperationException(
                $"foreign key '{foreignKey.Name}' on '{table.QualifiedName}' points at object {foreignKey.ReferencedObject.Value}, which is not available to name here"
                + "; a schema rendered without it would build a table that accepts rows the original refused");
        }

        var referenced_ = referenced;
        // Every referencing column is written ascending, and of the referential actions only the
        // delete action is carried.
        return new TableConstraint(
            default,
            Name(foreignKey.Name),
            ConstraintKind.ForeignKey,
            foreignKey.Columns.Select(path => new IndexColumn(default, Name(ColumnNamed(table, path)), SortDirection.Ascending)).ToList(),
            null,
            new ForeignKeyReference(
                default,
                Qualified(referenced_.Schema, referenced_.Name),
                foreignKey.ReferencedColumns.Select(path => Name(ColumnNamed(referenced_, path))).ToList(),
                foreignKey.OnDelete));
    }

    /// <summary>
    /// Live columns are tried before retired ones, so a path both answer to is named by the live
    /// column.
    /// </summary>
    private static string ColumnNamed(CatalogTable table, PathId path)
        => table.Columns.Concat(table.Retired).FirstOrDefault(column => column.Path == path)?.Name
           ?? throw new InvalidOperationException($"'{table.QualifiedName}' has no column on path {path}, so a reference to it cannot be written")
              // A path with no name has no column on the table that holds it. Writing the key without naming the column would build a different key;
              // a key that indexes a different column is as wrong as one that is missing.
              ;

    /// <summary>
    /// The table-level parts of <c>WITH (...)</c> after <c>CREATE TABLE</c>: the indexing policy.
    /// </summary>
    private static IReadOnlyList<SqlOption>? OptionsFor(CatalogTable table)
    {
        if (table.IndexingPolicy is not { } policy)
        {
            return null;
        }

        // MODE always comes first, then included paths, then excluded ones, each list in its
        // stored order. The mode is written as the enum member's name, so renaming a member
        // changes the statement.
        var paths = new List<SqlOption>
        {
            new(default, new[] { "MODE" }, Named(policy.Mode.ToString()), null),
        };

        foreach (var path in policy.IncludedPaths)
        {
            paths.Add(new(default, new[] { "INCLUDE", "PATH" }, Text(path), null));
        }

        foreach (var path in policy.ExcludedPaths)
        {
            paths.Add(new(default, new[] { "EXCLUDE", "PATH" }, Text(path), null));
        }

        // Everything nests under one INDEXING POLICY option that has no value of its own.
        return [
            new SqlOption(default, new[] { "INDEXING", "POLICY" }, null, paths),
        ];
    }

    /// <summary>A bare name, for an option value the grammar will not take as a string.</summary>
    private static Expression Named(string name)
        => new ColumnReference(default, new ObjectName(default, [new NamePart(name, false)]));

    /// <summary>
    /// Paths are string literals, unlike the mode, which has to be a bare name.
    /// </summary>
    private static Expression Text(string value)
        => new LiteralExpression(default, ElvitiaValue.FromString(value));

    /// <summary>
    /// The <c>CREATE [UNIQUE] INDEX</c> statements that would rebuild every non-primary-key index on <paramref name="table" />.
    /// </summary>
    /// <remarks>
    /// A <c>UNIQUE</c> constraint is enforced by its index, so the index is rebuilt unique as well.
    /// </remarks>
    public static System.Collections.Generic.IEnumerable<CreateIndexStatement> IndexesFor(CatalogTable table)
    {
        // This method is an iterator, so the null check runs only when enumeration starts, not at
        // the call.
        ArgumentNullException.ThrowIfNull(table);

        foreach (var index in table.Indexes)
        {
            // The primary key is already part of the CREATE TABLE statement, so its index is not
            // written again.
            if (index.IsPrimaryKey)
            {
                continue;
            }

            // Index columns keep their stored sort direction, unlike foreign key columns.
            yield return new CreateIndexStatement(
                default,
                Name(index.Name),
                Qualified(table.Schema, table.Name),
                index.IsUnique,
                index.Columns.Select(column => new IndexColumn(default, Name(column.Item1), column.Item2)).ToList(),
                null);
        }
    }

    private static ColumnDefinition ColumnFor(CatalogTable table, CatalogColumn column)
    {
        // The key column is matched ignoring ASCII case: a key recorded as ID marks the column id.
        var primaryKey = table.PrimaryKey;
        // A single-column key is written on the column, not as a constraint, so `UNIQUE` and `PRIMARY KEY` on one column are not the same.
        var isPrimaryKey = primaryKey is { Columns.Count: 1 } && SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(primaryKey.Columns[0].Item1, column.Name);

        return new ColumnDefinition(
            default,
            Name(column.Name),
            TypeSystem.Reference(column.Type),
            column.Type.IsNullable,
            column.ComputedAs,
            column.IsPersisted,
            column.Default,
            isPrimaryKey,
            false,
            column.Type.Collation is { } collation ? Name(collation) : null,
            null,
            null,
            column.IsIdentity,
            column.IdentitySeed,
            column.IdentityIncrement);
    }

    /// <summary>
    /// Every name is written quoted, so a catalogued name that is also a keyword still reads back
    /// as a name.
    /// </summary>
    private static NamePart Name(string name) => new(name, true);

    // Always quoted, to the same end as `Name`.
    private static ObjectName Qualified(string schema, string name) => new(default, [Name(schema), Name(name)]);
}
