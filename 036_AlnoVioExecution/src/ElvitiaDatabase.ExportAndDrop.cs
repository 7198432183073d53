using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Heap;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// An embedded database engine with transaction support.
/// </summary>
public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
/// <summary>
/// Exports a table's rows into a file of their own, together with the statements that
/// create the table and its indexes and the access rules that name it.
/// </summary>
/// <param name="table">The name of the table to take.</param>
/// <param name="destination">The storage to write into.</param>
/// <param name="name">The name the file is created under.</param>
/// <param name="asOf">
/// The moment whose state to take, or <c>null</c> for the table's current state. Given, the
/// rows are read with <c>FOR SYSTEM_TIME AS OF</c> that moment, and the moment must be one
/// the database can still reach.
/// </param>
/// <exception cref="InvalidOperationException">When there is no table by that name.</exception>
/// <returns>A task whose <c>Result</c> is the number of rows written.</returns>
public async ValueTask<long> ExportTableAsync(string table,
    IStorageEnvironment destination, string name, DateTimeOffset? asOf = null,
    CancellationToken cancellationToken = default)
{
    ArgumentNullException.ThrowIfNull(table);
    ArgumentNullException.ThrowIfNull(destination);
    ArgumentNullException.ThrowIfNull(name);

    CatalogTable? found = Catalog.Objects.OfType<CatalogTable>().FirstOrDefault(candidate =>
        SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(candidate.Name, table));
    if (found is null)
        throw new InvalidOperationException($"there is no table called '{table}' to export");

    // Only stored columns are exported; a computed column that is not persisted has no value of
    // its own to write. Ordering by ordinal fixes the cell order every row follows.
    List<(string Name, string Type)> columns = found.Columns
        .Where(column => !column.IsComputed || column.IsPersisted)
        .OrderBy(column => column.Ordinal)
        .Select(column => (column.Name, column.Type.Kind.ToString()))
        .ToList();

    DateTimeOffset at;
    // The moment is checked before the query runs, so an unreachable moment fails before anything
    // is read or any file is created.
    if (asOf.HasValue)
    {
        at = asOf.Value;
        DemandReachable(at);
    }

    // The columns are projected in declared order, since SELECT * has no order and the
    // file records one.
    string sql = "SELECT " + string.Join(", ", columns.Select(column => Quote(column.Item1)))
        + " FROM " + Quote(found.Name) + (asOf.HasValue
        ? $" FOR SYSTEM_TIME AS OF '{asOf.Value.UtcDateTime:O}'" : string.Empty);

    QueryResult result = Query(sql);

    // The names a file carries are its own, re-interned from zero as they appear — the
    // id a name has here means nothing to the engine that opens the file.
    List<string> names = new();
    Dictionary<uint, PathId> indexes = new();
    // Every row is re-keyed and held in memory before the file is opened, because the header
    // written first carries the complete name table, and that table is only known once every row
    // has been seen.
    List<ElvitiaValue> written = result.Rows.Select(row =>
    {
        List<ElvitiaValue> cells = new();
        cells.AddRange(Enumerable.Range(0, columns.Count).Select(i =>
            TableExport.Rekey(row[i], path =>
            {
                // Path ids are renumbered from zero in order of first appearance: if the first
                // path met has id 42 and the next new one has id 7, they become 0 and 1, and a
                // later 42 maps back to 0.
                if (indexes.TryGetValue(path.Value, out PathId index))
                    return index;
                names.Add(Catalog.Paths.GetPath(path));
                index = new PathId((uint)(names.Count - 1));
                indexes[path.Value] = index;
                return index;
            })));
        return ElvitiaValue.FromArray(cells);
    }).ToList();

    IStorageDevice device = await destination.OpenAsync(name, StorageOpenMode.CreateNew,
        cancellationToken).ConfigureAwait(false);
    await using var writer = new TableExport.Writer(device);
    // The create statement comes first and the index statements follow it, so replaying the list
    // in order has the table in place before any index on it. The stamp is the asked-for moment,
    // or the current time when none was given.
    await writer.StartAsync(new TableExportHeader(found.Name, found.Schema, columns,
        result.Rows.Count, (asOf ?? DateTimeOffset.UtcNow).UtcTicks, names, new[]
    {
        SqlWriter.Write(CatalogDdl.CreateStatementFor(found, id => Catalog.Objects.OfType<CatalogTable>()
            .FirstOrDefault(candidate => candidate.Id == id))),
    }.Concat(CatalogDdl.IndexesFor(found).Select(SqlWriter.Write)).ToList(),
        RulesAbout(found)), cancellationToken).ConfigureAwait(false);

    foreach (ElvitiaValue row in written)
        await writer.WriteAsync(row, cancellationToken).ConfigureAwait(false);
    return writer.Rows;
}

/// <summary>
/// Reinstates the denials a file reported, as rules on the table the import materialised,
/// and saves the rules once if any were added.
/// </summary>
private void CarryDenialsOnto(CatalogTable destination, TableExportHeader header)
{
    // A missing or empty permission list leaves the rules untouched. Only denials are carried;
    // grants the file reported are skipped.
    if (header.Permissions is not { Count: > 0 } reported) return;
    List<AccessRule> rules = new(Catalog.Permissions);
    int carried = 0;
    foreach ((string name, long bits, bool denied) in reported)
    {
        if (!denied) continue;
        rules.Add(new AccessRule(name, SecurityScope.Object, destination.QualifiedName, (PrivilegeFlags)bits, true));
        carried++;
    }
    // Rules are saved once, and only when at least one denial was added.
    if (carried > 0) SaveRules(rules);
}

/// <summary>
/// Only object-scoped rules whose target matches the qualified name, ignoring case, are reported.
/// </summary>
private IReadOnlyList<(string Name, long Bits, bool Denied)> RulesAbout(CatalogObject about) =>
    Catalog.Permissions
        .Where(rule => rule.Scope == SecurityScope.Object
            && string.Equals(rule.Target, about.QualifiedName, StringComparison.OrdinalIgnoreCase))
        .Select(rule => (
            rule.Principal.ToString(), (long)rule.Privileges, rule.IsDeny))
        .ToList();

/// <summary>
/// Closing brackets are doubled inside the quotes: a]b becomes [a]]b].
/// </summary>
private static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

/// <summary>
/// Renames the table a <c>CREATE TABLE</c> or <c>CREATE INDEX</c> statement names to
/// <c>target</c>, so a script the file recorded under its own name lands where the import
/// asked for it. Any other statement is returned unchanged.
/// </summary>
private static string Retarget(string statement, string target)
{
    ObjectName name = new(default, [new NamePart(target, true)]);
    // A statement of any other kind is still parsed and written back, so its text comes back in
    // the writer's form.
    Statement retargeted = SqlParser.ParseStatement(statement) switch
    {
        CreateTableStatement table => table with { Name = name },
        CreateIndexStatement index => index with { Target = name },
        Statement other => other,
    };
    return SqlWriter.Write(retargeted);
}

/// <summary>
/// Drops the constraint a name refers to — a check, a foreign key, or the index that gives
/// a unique constraint or a primary key its storage — and persists the change.
/// </summary>
private void DropConstraintUnderGate(CatalogTable table, DropConstraintAction action)
{
    DemandAlter(table);
    string name = action.Name.Value;
    SqlKeywords.AsciiIgnoreCaseComparer comparer = SqlKeywords.AsciiIgnoreCaseComparer.Instance;

    // A name is tried against checks, then foreign keys, then indexes, so a check wins over a
    // foreign key or index that shares its name.
    if (table.Checks.FirstOrDefault(check => comparer.Equals(check.Name, name)) is { } check)
    {
        CatalogTable reasoned = table with { Checks = table.Checks.Where(c => c != check).ToList() };
        Catalog.Add(reasoned);
        // The constraint leaves, and the compiled form of the check may leave with it.
        Engine!.Checks.Forget(table);
        BindChecks(reasoned, "ALTER TABLE " + table.QualifiedName + " DROP CONSTRAINT " + name);
        PersistAltered(reasoned); return;
    }

    if (table.ForeignKeys?.FirstOrDefault(key => comparer.Equals(key.Name, name)) is { } reference)
    {
        CatalogTable related = table with
        {
            ForeignKeys = (table.ForeignKeys ?? Array.Empty<CatalogForeignKey>()).Where(k => k != reference).ToList(),
        };
        Catalog.Add(related);
        PersistAltered(related); return;
    }

    // Unlike DROP INDEX, this path also removes a primary key's index, since here the constraint
    // is being dropped on purpose.
    if (table.Indexes.FirstOrDefault(index => comparer.Equals(index.Name, name)) is { } index)
    {
        RetireIndex(table, index);
        return;
    }

    // With IF EXISTS a name that matches nothing is a silent no-op.
    if (action.IfExists) return;
    throw new InvalidOperationException($"there is no constraint called '{name}' on '{table.QualifiedName}'");
}

/// <summary>
/// Persists an altered catalog entry under the heap and index roots the table already has,
/// or under no roots where none are open.
/// </summary>
private void PersistAltered(CatalogTable altered)
{
    // A table with no open heap is persisted under PageId.None, and one with no open indexes under
    // an empty root map.
    _heaps.TryGetValue(altered.Id.Value, out Heap.HeapFile? heap);
    using ElvitiaTransaction transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);
    Persist(transaction, new CatalogEntry(altered,
        heap?.FirstPage ?? PageId.None,
        _indexes.TryGetValue(altered.Id.Value, out TableIndexes? structures)
            ? RootsOf(structures)
            : new System.Collections.Generic.Dictionary<string, PageId>(),
        default, null));
    transaction.Commit();
    RecordCatalogRoot();
}

/// <summary>
/// Refuses to drop a column that is the table's document column, is keyed on by one of
/// its indexes, or is part of one of its foreign keys.
/// </summary>
private static void RefuseUndroppable(CatalogTable table, CatalogColumn column)
{
    if (table.DocumentColumn == column)
        throw new InvalidOperationException($"'{column.Name}' is the document column of '{table.QualifiedName}' and is the payload "
            + "rather than a slot; dropping it would leave every document unreachable");
    foreach (CatalogIndex index in table.Indexes)
    {
        // Index keys are matched by column name ignoring case; foreign keys are matched by column
        // path.
        if (index.Columns.Any(keyed => SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(keyed.Item1, column.Name)))
            throw new InvalidOperationException(index.IsPrimaryKey
                ? $"'{column.Name}' is part of the primary key of '{table.QualifiedName}'; "
                    + $"write ALTER TABLE {table.QualifiedName} DROP CONSTRAINT {index.Name} first"
                : $"'{column.Name}' is keyed on by index '{index.Name}'; "
                    + $"write DROP INDEX {index.Name} ON {table.QualifiedName} first");
    }
    foreach (CatalogForeignKey constraint in table.ForeignKeys ?? Array.Empty<CatalogForeignKey>())
        if (constraint.Columns.Contains(column.Path))
            throw new InvalidOperationException($"'{column.Name}' is part of foreign key '{constraint.Name}'");
}

/// <summary>
/// Refuses a definition change after which a CHECK constraint or a computed column of the
/// altered table no longer binds against it.
/// </summary>
private void RefuseIfSomethingStillNamesThem(CatalogTable altered)
{
    foreach (CatalogCheck check in altered.Checks)
        if (!new Binder(Catalog, altered.QualifiedName).BindCheck(altered, check.Condition).IsValid)
            throw new InvalidOperationException($"CHECK '{check.Name}' on '{altered.QualifiedName}' no longer binds without the "
                + $"dropped column; write ALTER TABLE {altered.QualifiedName} DROP CONSTRAINT {check.Name} first");
    foreach (CatalogColumn column in altered.Columns)
        if (column.ComputedAs is { } expression && !new Binder(Catalog, altered.QualifiedName).BindCheck(altered, expression).IsValid)
            throw new InvalidOperationException($"computed column '{column.Name}' on '{altered.QualifiedName}' no longer binds "
                + "without the dropped column");
}

/// <summary>
/// Drops an index the statement names. Naming the table is required, since an index name
/// is unique only within it; a primary key is never an index to drop silently, because the
/// constraint it belongs to would lose its enforcement with nothing saying so.
/// </summary>
private bool DropIndexUnderGate(DropStatement statement)
{
    // An index name alone is not enough, because it is unique only within its table.
    if (statement.On is not { } on)
        throw new InvalidOperationException(
            $"DROP INDEX {statement.Name} needs the table it belongs to: write "
            + $"DROP INDEX {statement.Name} ON <table>. An index name is unique within its table "
            + "rather than within the database, so there is nowhere else to look it up");

    if (!Catalog.TryResolve(on, out CatalogObject? found))
        throw new InvalidOperationException($"there is no table called '{on}' to drop an index from");
    if (found is not CatalogTable table)
        throw new InvalidOperationException($"there is no table called '{on}' to drop an index from");

    string name = statement.Name.Name.Value;
    CatalogIndex? index = table.Indexes.FirstOrDefault(candidate =>
        SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(candidate.Name, name));
    if (index is null)
    {
        if (!statement.IfExists)
            throw new InvalidOperationException(
                $"there is no index called '{name}' on '{table.QualifiedName}' to drop");
        return false;
    }
    // A primary key is refused here; it has to go through DROP CONSTRAINT.
    if (index.IsPrimaryKey)
        throw new InvalidOperationException(
            $"'{name}' is the primary key of '{table.QualifiedName}' and cannot be dropped as an "
            + $"index: it is the constraint the table was declared with, not an access path, and "
            + $"removing it would leave its uniqueness unenforced with nothing saying so. Write "
            + $"ALTER TABLE {table.QualifiedName} DROP CONSTRAINT {name} to remove the constraint "
            + $"and its index together");

    RetireIndex(table, index);
    return true;
}

/// <summary>
/// Takes <paramref name="definition"/> off its table — committing a replacement catalog
/// entry that no longer declares it and recording the retirement against the transaction
/// that made it. Throws when no structure is open for the index.
/// </summary>
private void RetireIndex(CatalogTable table, CatalogIndex definition) {
    string name = definition.Name;
    DemandAlter(table);

    // Both lookups expect the table to have an open heap and index set.
    TableIndexes structures = _indexes[table.Id.Value];
    AlnoVio.Heap.HeapFile heap = _heaps[table.Id.Value];
    CatalogTable reasoned = table with
    {
        Indexes = table.Indexes.Where(index => index != definition).ToList(),
    };
    // Retiring runs before the catalog is updated, so when no structure is open the exception
    // leaves the catalog as it was.
    TableIndex removed = structures.Retire(name, reasoned) ?? throw new InvalidOperationException(
        $"'{name}' is declared on '{table.QualifiedName}' and no structure is open for it");
    Catalog.Add(reasoned);

    using ElvitiaTransaction transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);
    // Debts accumulate per table: a second drop on the same table appends to the existing list
    // rather than replacing it.
    _indexDebts.AddOrUpdate(
        table.Id.Value,
        _ => ImmutableList.Create(new DroppedIndex(name, removed.Index.RootPageId, transaction.Xid)),
        (_, debts) => debts.Add(new DroppedIndex(name, removed.Index.RootPageId, transaction.Xid)));
    Persist(transaction, new CatalogEntry(reasoned,
        heap.FirstPage, RootsOf(structures), default, null));

    // The index's pages are handed to the reaper against the drop's transaction.
    _reaper.Add(new DroppedIndexPages(table.Id, name,
        removed.Index.RootPageId, transaction.Xid));
    // The catalog root is recorded only after the commit, so it never refers to an uncommitted
    // entry.
    transaction.Commit();
    RecordCatalogRoot();
}

private void DropObject(CatalogObject dropped, bool releasePermissions)
{
    // The object leaves the in-memory catalog first. A stored entry that cannot be found is simply
    // not marked, but the reaper still receives the object.
    Catalog.Remove(dropped);
    using ElvitiaTransaction transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);
    CatalogStore store = CatalogHeap(transaction);
    CatalogEntry? entry = store.Load(transaction).Entries.FirstOrDefault(candidate => candidate.Object.Id == dropped.Id);
    if (entry is not null)
        store.MarkDropped(transaction, entry, transaction.Xid);
    if (releasePermissions)
        ReleasePermissionsFor(dropped, transaction, store);
    _reaper.Add(new DroppedObject(dropped.Id, transaction.Xid, dropped.QualifiedName));
    transaction.Commit();
    RecordCatalogRoot();
}
} // partial class ElvitiaDatabase
