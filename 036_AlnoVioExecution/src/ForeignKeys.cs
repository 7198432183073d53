using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Referential integrity, enforced when it happens rather than
/// verified afterwards: an insert or update that would leave a
/// child row pointing at a key that is not there is refused, and
/// what a parent's deletion does to its children is what the
/// constraint says it should.
/// </summary>
public sealed class ForeignKeys
{
    /// <summary>
    /// Every heap read, scan, update and delete here runs under the system token, not the caller's.
    /// </summary>
    private static readonly AccessToken System = AccessToken.System;

    private readonly SqlCatalog _catalog;
    private readonly Func<CatalogTable, HeapFile> _heaps;
    private readonly Func<CatalogTable, TableIndexes> _indexes;
    private readonly CommitLog _commitLog;
    private readonly CheckConstraints? _checks;
    private readonly ColumnDefaults? _defaults;

    private readonly Lock _gate = new();
    private Dictionary<uint, List<(CatalogTable ChildTable, CatalogForeignKey Constraint)>>? _referencing;
    private Dictionary<uint, CatalogTable>? _tables;
    /// <summary>
    /// -1 matches no schema version, so the first use builds the graph.
    /// </summary>
    private long _version = -1;

    /// <summary>Initializes a new instance of the <see cref="ForeignKeys"/> class.</summary>
    /// <param name="catalog">The catalog whose tables and foreign key constraints are enforced.</param>
    /// <param name="heaps">The resolver used to open the heap for each table.</param>
    /// <param name="indexes">The resolver used to open the indexes for each table.</param>
    /// <param name="commitLog">The commit log used to decide which row versions are visible.</param>
    /// <param name="checks">The optional check-constraint registry. Required for
    /// enforcement of FK actions that rewrite child records (CASCADE/SET NULL/SET
    /// DEFAULT), so that any check constraint on the child table runs against the
    /// new record before the primary heap is updated.</param>
    public ForeignKeys(
        SqlCatalog catalog,
        Func<CatalogTable, HeapFile> heaps,
        Func<CatalogTable, TableIndexes> indexes,
        CommitLog commitLog,
        CheckConstraints? checks = null,
        ColumnDefaults? defaults = null)
    {
        _catalog = catalog;
        _heaps = heaps;
        _indexes = indexes;
        _commitLog = commitLog;
        _checks = checks;
        _defaults = defaults;
    }

    /// <summary>True when any foreign key reaches this database, on either side.</summary>
    public bool Any
    {
        get
        {
            using Lock.Scope scope = _gate.EnterScope();
            Refresh();
            return _referencing!.Count > 0;
        }
    }

    private void Refresh()
    {
        long version = _catalog.SchemaVersion;
        // A rebuild replaces both dictionaries and every list. A list already returned by
        // Referencing therefore never changes while a caller walks it outside the lock.
        if (_version == version && _referencing is not null)
        {
            return;
        }

        // The referential graph, rebuilt once per schema version and kept,
        // so a write consults it rather than walking the catalog's objects
        // per row. _referencing maps the id of a referenced relation to the
        // constraints pointing at it, and is the whole of those constraints:
        // a delete asks what refers to it, an insert asks whether it has any
        // constraints at all.
        Dictionary<uint, List<(CatalogTable, CatalogForeignKey)>> referencing = new();
        Dictionary<uint, CatalogTable> tables = new();
        foreach (CatalogTable table in _catalog.Objects.OfType<CatalogTable>())
        {
            tables[table.Id.Value] = table;
            // A table with null ForeignKeys contributes no constraints.
            foreach (CatalogForeignKey constraint in table.ForeignKeys ?? Array.Empty<CatalogForeignKey>())
            {
                if (!referencing.TryGetValue(constraint.ReferencedObject.Value, out List<(CatalogTable, CatalogForeignKey)>? list))
                {
                    referencing[constraint.ReferencedObject.Value] = list = new List<(CatalogTable, CatalogForeignKey)>();
                }

                list.Add((table, constraint));
            }
        }

        _referencing = referencing;
        _tables = tables;
        _version = version;
    }

    private IReadOnlyList<(CatalogTable ChildTable, CatalogForeignKey Constraint)> Referencing(ObjectId parent)
    {
        using Lock.Scope scope = _gate.EnterScope();
        Refresh();
        return _referencing!.TryGetValue(parent.Value, out List<(CatalogTable, CatalogForeignKey)>? list)
            ? list
            : new List<(CatalogTable, CatalogForeignKey)>();
    }

    private CatalogTable? TableOf(ObjectId id)
    {
        using Lock.Scope scope = _gate.EnterScope();
        Refresh();
        return _tables!.TryGetValue(id.Value, out CatalogTable? table) ? table : null;
    }

    /// <summary>
    /// Refuses a row that points at a key nothing has.
    /// SQL's exception for a missing or null column is the
    /// whole of match-simple: some of a key, and no more.
    /// </summary>
    public void EnforceChild(
        CatalogTable child, IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members,
        ElvitiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(child);
        ArgumentNullException.ThrowIfNull(members);

        IReadOnlyList<CatalogForeignKey>? constraints = child.ForeignKeys;
        if (constraints is null || constraints.Count == 0)
        {
            return;
        }

        foreach (CatalogForeignKey reference in constraints)
        {
            // A key with any member missing or null is not checked.
            // SQL's match-simple, applied whole.
            if (TryKey(members, reference.Columns, out ElvitiaValue[] key)
                && TableOf(reference.ReferencedObject) is CatalogTable parent
                && !Exists(parent, reference.ReferencedColumns, key, transaction, Rid.None))
            {
                throw new ElvitiaQueryException(
                    $"'{reference.Name}' on '{child.QualifiedName}' references " +
                    $"'{parent.QualifiedName}', and no row there has {Describe(key)}.");
            }
        }
    }

    /// <summary>
    /// What a parent's rows mean to their children, when something is
    /// about to be done to one: refused, done to the children, or not
    /// allowed to be done to the parent at all. The replacement, where
    /// there is one, is what the parent's row is about to hold; a key
    /// unmoved is SQL's allowance, not something to be corrected after.
    /// </summary>
    public void EnforceParent(
        CatalogTable parent, ReadOnlySpan<byte> record, ElvitiaTransaction transaction, Rid leaving,
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>>? replacement = null,
        HashSet<(uint Table, Rid Rid)>? visited = null)
    {
        ArgumentNullException.ThrowIfNull(parent);

        // The rows already removed on the way here, so a cascade through a
        // cycle ends where it began. Their ids and not a name's: an object
        // can be deleted and another created in its place within this
        // statement's own log.
        visited ??= new HashSet<(uint Table, Rid Rid)>();
        // The leaving row is recorded before its children are walked, so a cascade that comes back
        // to it is skipped.
        visited.Add((parent.Id.Value, leaving));

        foreach ((CatalogTable childTable, CatalogForeignKey constraint) in Referencing(parent.Id))
        {
            // What this row holds for what the constraint points at. The
            // row is read once, by the caller, and the walk here reads no
            // further.
            ElvitiaValue[] key = new ElvitiaValue[constraint.ReferencedColumns.Count];
            bool bound = true;
            for (int i = 0; i < constraint.ReferencedColumns.Count; i++)
            {
                // A key with any referenced column absent or null is skipped. No child can be
                // checked against it, because EnforceChild ignores partial keys.
                bound &= RecordAccessor.TryGetValue(
                    record, _heaps(parent).Schema, constraint.ReferencedColumns[i], out key[i])
                    && !key[i].IsNullLike;
            }

            if (!bound)
            {
                continue;
            }

            // An update that leaves the key where it was has not removed
            // what the children point at, and is no threat to them.
            if (replacement is not null && TryKey(replacement, constraint.ReferencedColumns, out ElvitiaValue[] rebound)
                && rebound.Zip(key).All(pair => pair.First.CompareTo(pair.Second) == 0))
            {
                continue;
            }

            // OnDelete governs updates too. When a replacement moves the key, CASCADE, SET NULL
            // and SET DEFAULT refuse exactly as NO ACTION does, whenever a child still points at
            // the old key.
            switch (constraint.OnDelete)
            {
                case ReferentialAction.NoAction:
                    // A row still pointing at this key refuses the change.
                    if (Exists(childTable, constraint.Columns, key, transaction, childTable.Id.Value == parent.Id.Value ? leaving : Rid.None))
                    {
                        throw new ElvitiaQueryException(
                            $"'{constraint.Name}' on '{childTable.QualifiedName}' still references this " +
                            $"row of '{parent.QualifiedName}' ({Describe(key)}).");
                    }

                    break;

                case ReferentialAction.Cascade when replacement is null:
                    Cascade(childTable, constraint.Columns, key, transaction, visited);
                    break;

                case ReferentialAction.Cascade:
                    if (Exists(childTable, constraint.Columns, key, transaction, childTable.Id.Value == parent.Id.Value ? leaving : Rid.None))
                    {
                        throw new ElvitiaQueryException(
                            $"'{constraint.Name}' on '{childTable.QualifiedName}' references this row of " +
                            $"'{parent.QualifiedName}' ({Describe(key)}), and ON DELETE CASCADE " +
                            "says nothing about moving the key it points at.");
                    }

                    break;

                case ReferentialAction.SetNull when replacement is null:
                    Rewrite(childTable, constraint, key, transaction, visited, toDefault: false);
                    break;

                case ReferentialAction.SetDefault when replacement is null:
                    Rewrite(childTable, constraint, key, transaction, visited, toDefault: true);
                    break;

                case ReferentialAction.SetNull:
                case ReferentialAction.SetDefault:
                    // The parent key moved, so the children keep pointing at
                    // the old key and no longer match anything. Say so rather
                    // than corrupt the dependents silently.
                    if (Exists(childTable, constraint.Columns, key, transaction, childTable.Id.Value == parent.Id.Value ? leaving : Rid.None))
                    {
                        throw new ElvitiaQueryException(
                            $"'{constraint.Name}' on '{childTable.QualifiedName}' references this row of " +
                            $"'{parent.QualifiedName}' ({Describe(key)}), and ON DELETE " +
                            $"{(constraint.OnDelete == ReferentialAction.SetNull ? "SET NULL" : "SET DEFAULT")}" +
                            " says nothing about moving the key it points at.");
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// The rows that point here, sent where the constraint sent
    /// them: their key set to where it set referring rows,
    /// falling to its default where there is a default and to
    /// NULL where there is not. Sent where they in turn send
    /// their own, so a dependency that runs on runs in full.
    /// </summary>
    private void Rewrite(
        CatalogTable child, CatalogForeignKey reference, ElvitiaValue[] key,
        ElvitiaTransaction transaction, HashSet<(uint, Rid)> visited, bool toDefault)
    {
        HeapFile heap = _heaps(child);
        // The caller's evaluator would do for what a default is, where it
        // has one, but not for what it is against, so this is what it was
        // asked for, enough for what a column default can hold.
        ExpressionEvaluator? evaluator = toDefault ? new ExpressionEvaluator(_catalog.Paths) : null;
        byte[]? buffer = null;

        foreach (Rid rid in Binding(child, reference.Columns, key, transaction, Rid.None))
        {
            // A row already removed or rewritten in this walk is not touched again.
            if (!visited.Add((child.Id.Value, rid)))
            {
                continue;
            }

            // A row this snapshot cannot see is left alone.
            if (!heap.TryReadVisible(System, rid, transaction.Snapshot, _commitLog, out buffer))
            {
                continue;
            }

            List<KeyValuePair<PathId, ElvitiaValue>> members = MembersOf(buffer, heap);
            for (int i = 0; i < members.Count; i++)
            {
                if (reference.Columns.Contains(members[i].Key))
                {
                    ElvitiaValue value = toDefault && _defaults is not null
                        ? _defaults.Of(child, members[i].Key, evaluator!)
                        : ElvitiaValue.Null;
                    members[i] = new KeyValuePair<PathId, ElvitiaValue>(
                        members[i].Key, value);
                }
            }

            // The key the rows above this one pointed at has now moved, and no
            // longer matches anything: send them where they are themselves
            // pointed, or say why their key is still there. One level deep
            // here, and then each row's own constraint passes below this
            // one's cascade through its visited set.
            EnforceParent(child, buffer, transaction, rid, members, visited);

            // Shape, the row's own foreign keys and its checks all run before the heap update. A
            // default key that no parent row holds is therefore refused here.
            RecordShape.Validate(child, members);
            EnforceChild(child, members, transaction);
            _checks?.Enforce(child, members, evaluator ?? new ExpressionEvaluator(_catalog.Paths));

            Rid rewritten = heap.Update(
                System, transaction, rid,
                RecordShape.Build(members, transaction, heap, null, ReadOnlySpan<byte>.Empty));
            // Index entries are added only when the update returned a new rid. Rid.None adds none.
            if (rewritten != Rid.None)
            {
                _indexes(child).Add(members, rewritten, transaction.Xid);
            }
        }
    }

    private static List<KeyValuePair<PathId, ElvitiaValue>> MembersOf(ReadOnlySpan<byte> record, HeapFile heap)
    {
        List<KeyValuePair<PathId, ElvitiaValue>> members = new();
        ElvitiaValue value = default;
        foreach (PathId path in RecordAccessor.GetBoundPaths(record, heap.Schema))
        {
            if (RecordAccessor.TryGetValue(record, heap.Schema, path, out value))
            {
                members.Add(new KeyValuePair<PathId, ElvitiaValue>(path, value));
            }
        }

        return members;
    }

    /// <summary>
    /// Deletes the rows pointing at the given key, and whatever
    /// points at them in turn. One deletion a row, rather than a
    /// predicate, so each row's own constraints are met in their
    /// turn and a cycle of cascades terminates where it began.
    /// </summary>
    private void Cascade(
        CatalogTable child, IReadOnlyList<PathId> paths, ElvitiaValue[] key,
        ElvitiaTransaction transaction, HashSet<(uint, Rid)> visited)
    {
        HeapFile heap = _heaps(child);
        byte[]? buffer = null;

        // Rid.None excludes no row. The visited set is what stops a cycle.
        foreach (Rid rid in Binding(child, paths, key, transaction, Rid.None))
        {
            if (!visited.Add((child.Id.Value, rid)))
            {
                continue;
            }

            // The row's own dependents are enforced where the row can
            // still be read; the row is deleted either way.
            if (heap.TryReadVisible(System, rid, transaction.Snapshot, _commitLog, out buffer))
            {
                EnforceParent(child, buffer, transaction, rid, visited: visited);
            }

            heap.Delete(System, transaction, rid);
        }
    }

    /// <summary>
    /// The rows where this key sits, found by a scan of every
    /// version and kept where they are present to this transaction.
    /// </summary>
    private List<Rid> Binding(CatalogTable table, IReadOnlyList<PathId> paths, ElvitiaValue[] key,
        ElvitiaTransaction transaction, Rid ignoring)
    {
        HeapFile heap = _heaps(table);
        List<Rid> found = new();

        // Every stored version is scanned, so the cost grows with dead versions as well as live
        // rows. A version lacking a key column, or differing in any column, does not match. The
        // callback always returns true, so the scan never stops early.
        heap.ScanEveryVersion(System, (rid, record) =>
        {
            if (rid == ignoring)
            {
                return true;
            }

            for (int i = 0; i < paths.Count; i++)
            {
                if (!RecordAccessor.TryGetValue(record, heap.Schema, paths[i], out ElvitiaValue value)
                    || value.CompareTo(key[i]) != 0)
                {
                    return true;
                }
            }

            found.Add(rid);
            return true;
        });

        // Every version is enumerated, and what is kept is decided the same
        // way every other row is read.
        found.RemoveAll(rid => !Present(heap, rid, transaction));
        return found;
    }

    private static bool TryKey(
        IReadOnlyList<KeyValuePair<PathId, ElvitiaValue>> members, IReadOnlyList<PathId> paths, out ElvitiaValue[] key)
    {
        key = new ElvitiaValue[paths.Count];
        for (int i = 0; i < paths.Count; i++)
        {
            bool found = false;
            foreach (KeyValuePair<PathId, ElvitiaValue> member in members)
            {
                if (member.Key == paths[i])
                {
                    key[i] = member.Value;
                    found = true;
                    break;
                }
            }

            // A null-like member counts as missing. On failure, key is left partly filled and must
            // not be used.
            if (!found || key[i].IsNullLike)
            {
                return false;
            }
        }

        return true;
    }

    private bool Exists(CatalogTable table, IReadOnlyList<PathId> paths, ElvitiaValue[] key,
        ElvitiaTransaction transaction, Rid ignoring)
    {
        HeapFile heap = _heaps(table);

        // An index is used only when its paths equal the key's paths in the same order.
        foreach ((CatalogIndex index, PathIndex lookup) in _indexes(table).Seekable)
        {
            IReadOnlyList<PathId>? indexed = table.PathsOf(index);
            if (indexed is null || !indexed.SequenceEqual(paths))
            {
                continue;
            }

            // Candidates rather than LookupAll: a uniqueness failure
            // may be decided before its losing row is rolled back,
            // and must not report the row that is not a violation.
            foreach (Rid rid in lookup.Candidates(key))
            {
                if (rid != ignoring && Present(heap, rid, transaction))
                {
                    return true;
                }
            }

            // The first matching index decides alone, with no fallback to a scan.
            return false;
        }

        // No index on this key: a scan.
        return Binding(table, paths, key, transaction, ignoring).Count > 0;
    }

    /// <summary>
    /// Whether a row is actually there to be pointed at, tested with the
    /// same decision that reads every other row, and not the heap's own
    /// notion of what is written where.
    /// </summary>
    private bool Present(HeapFile heap, Rid rid, ElvitiaTransaction transaction)
    {
        VersionPresence presence = heap.Probe(System, rid, transaction.Snapshot, _commitLog);
        // Every presence other than Absent and HardDelete counts as a row being there.
        return presence is not (VersionPresence.Missing or VersionPresence.HardDelete);
    }

    private static string Describe(IReadOnlyList<ElvitiaValue> key) =>
        string.Join(", ", key.Select(value => value.ToString()));
}
