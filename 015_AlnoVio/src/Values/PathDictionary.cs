using System.Runtime.InteropServices;
using AlnoVio.Primitives;

namespace AlnoVio.Values;

/// <summary>
/// The database-wide path dictionary: an interner that maps every distinct
/// element-path string to a compact <see cref="PathId"/>, and back. Interned
/// once, a path is referenced by its id everywhere else - in the document
/// column's path table, in index keys, in statistics, and in query predicates
/// - which is what makes path-based access cheap.
/// </summary>
/// <remarks>
/// <para>
/// <b>Ids are dense and assigned in order of first appearance.</b> Id
/// <c>0</c> is the <see cref="PathId.None"/> sentinel (it names no string) -
/// which is why the path table has one more entry than it has paths, and why
/// <see cref="Count"/> is <c>paths.Count - 1</c>.
/// </para>
/// <para>
/// <b>No repeated strings inside an existing document column.</b> Once
/// interned, a path never changes id, and ids are never reused, so a document
/// column can safely store path ids alone and let this table supply the
/// strings.
/// </para>
/// <para>
/// <b>The reserved set is preallocated.</b> The path table is shared,
/// database-wide state; every id it hands out is permanent and ordered by
/// assignment. The reserved set - the engine's own schema names - is
/// interned by the constructor, in a fixed order, before any user input
/// arrives. <see cref="SystemPath"/> and <see cref="SystemPaths"/> expose
/// those ids to the code that uses them directly.
/// </para>
/// <para>
/// <b>Concurrency:</b> every member holds one gate, so concurrent callers
/// always observe a consistent dictionary. Interning is rare - once per
/// distinct path, not per row - so the gate is cheap.
/// </para>
/// </remarks>
public sealed class PathDictionary
{
    /// <summary>
    /// The reserved set, in id order: the element-path name of
    /// id <c>n + 1</c> is <c>SystemPaths[n]</c>. These spellings are an
    /// on-disk contract - catalogue rows and document files store the ids -
    /// so they never change and must never be reordered; new system paths
    /// are appended at the end.
    /// </summary>
    public static IReadOnlyList<string> SystemPaths { get; } =
    [
        "$kind",
        "$id",
        "$schema",
        "$name",
        "$firstPage",
        "$columns",
        "$indexes",
        "$checks",
        "$documentColumn",
        "$path",
        "$type",
        "$ordinal",
        "$computedAs",
        "$isPersisted",
        "$default",
        "$isUnique",
        "$isPrimaryKey",
        "$root",
        "$direction",
        "$condition",
        "$body",
        "$paths",
        "$typeKind",
        "$isNullable",
        "$maxLength",
        "$precision",
        "$scale",
        "$dimensions",
        "$collation",
        "$covered",
        "$indexingPolicy",
        "$mode",
        "$includePaths",
        "$excludePaths",
        "$foreignKeys",
        "$referencedObject",
        "$referencedColumns",
        "$droppedBy",
        "$permissions",
        "$principal",
        "$scope",
        "$target2",
        "$privileges",
        "$isDeny",
        "$schemas",
        "$isPinned",
        "$droppedIndexes",
        "$retiredColumns",
        "$parameters",
        "$returnType",
        "$returnTableVariable",
        "$returnTableColumns",
        "$isIdentity",
        "$identitySeed",
        "$identityIncrement",
        "$sequenceNext",
    ];

    /// <summary>The reserved-set id for the element-path <paramref name="name"/>.
    /// Callers must name a reserved path; a missing name is a programming error, not a runtime condition.</summary>
    public static PathId SystemPath(string name)
    {
        // The reserved id is the position plus one, because slot 0 holds the None sentinel; for
        // example "$schema" sits at index 2 and resolves to id 3. This holds only because the
        // constructor interns SystemPaths first, in this order.
        for (var i = 0; i < SystemPaths.Count; i++)
        {
            // Ordinal, matching the comparer behind _byName, so a name that differs only in case
            // is not a reserved path.
            if (string.Equals(SystemPaths[i], name, StringComparison.Ordinal))
                return new PathId((uint)(i + 1));
        }
        // Throws rather than returning None, so a misspelled reserved name fails at its first use
        // instead of becoming a lookup that never matches.
        throw new ArgumentException($"'{name}' is not a reserved path", nameof(name));
    }

    // The gate: one lock around every access to either field below. The
    // dedicated Lock type - the scope pattern reads as `using (_gate.EnterScope())`.
    private readonly System.Threading.Lock _gate = new();

    // name -> id and id -> name (index = id). Dense ids:
    // index 0 is the None sentinel, so _byId[n] names new PathId((uint)n).
    private readonly Dictionary<string, PathId> _byName;
    /// <summary>
    /// List index equals id value, so id-to-path resolution is an indexed read with no hashing.
    /// </summary>
    private readonly List<string> _byId;

    /// <summary>An empty dictionary: just the None sentinel, no paths - except
    /// that the reserved <see cref="SystemPaths"/> are interned first, in their
    /// fixed order, so the same ids open every database.</summary>
    public PathDictionary()
    {
        // Ordinal comparison: no culture rules and no case folding, so "Title" and "title" get two
        // distinct ids.
        _byName = new Dictionary<string, PathId>(StringComparer.Ordinal);
        // SetCount sizes the list to one slot without adding an element; slot 0 is then filled so
        // that the first interned path gets id 1.
        var none = new List<string>(1);
        CollectionsMarshal.SetCount(none, 1);
        none[0] = string.Empty; // id 0 = PathId.None, never a real path
        _byId = none;

        // This must run before any other Intern. With the sentinel at 0, "$kind" gets id 1 and the
        // last reserved name gets id SystemPaths.Count; one path interned earlier would shift
        // every reserved id.
        foreach (var path in SystemPaths)
            Intern(path);
    }

    /// <summary>How many real paths are interned (the None sentinel excluded;
    /// the path table on disk has one more entry than this).</summary>
    public int Count
    {
        get
        {
            // A new dictionary already reports SystemPaths.Count here, not 0, because the reserved
            // set counts as interned paths.
            using (var _ = _gate.EnterScope())
                return _byId.Count - 1;
        }
    }

    /// <summary>The id for <paramref name="path"/>, assigning the next dense id
    /// the first time the string is seen and returning the same id thereafter.</summary>
    /// <param name="path">A non-empty element-path string (for example <c>book.title</c>).</param>
    /// <returns>The path's permanent id, valid for the life of this dictionary.</returns>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null or empty.</exception>
    public PathId Intern(string path)
    {
        // Empty is refused because slot 0 holds the empty string only as a placeholder, and it is
        // never entered in _byName. Interning it would give "" a real id next to the sentinel's
        // placeholder.
        ArgumentException.ThrowIfNullOrEmpty(path);

        using var _ = _gate.EnterScope();

        // Interning the same path again returns its existing id and consumes no slot.
        if (_byName.TryGetValue(path, out var existing))
            return existing;

        // The next id is the current list length, read under the gate, so two threads interning
        // different new paths never receive the same id.
        var id = new PathId((uint)_byId.Count);
        // Both directions are updated under one gate, so no reader sees a name without its id or
        // an id without its name.
        _byId.Add(path);
        _byName[path] = id;
        return id;
    }

    /// <summary>Looks up a path's id without interning it; <c>null</c>/empty throw,
    /// an unknown path returns <c>false</c>.</summary>
    /// <param name="path">A non-empty element-path string.</param>
    /// <param name="id">On success, the path's id; otherwise <see cref="PathId.None"/>.</param>
    public bool TryGetId(string path, out PathId id)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        using var _ = _gate.EnterScope();
        return _byName.TryGetValue(path, out id);
    }

    /// <summary>Resolves a path id back to its string; <see cref="PathId.None"/>
    /// and ids never interned return <c>false</c> with an empty string.</summary>
    /// <param name="id">The id to resolve.</param>
    /// <param name="path">On success, the interned string; otherwise empty.</param>
    public bool TryGetPath(PathId id, out string path)
    {
        using var _ = _gate.EnterScope();

        // None is rejected explicitly because slot 0 is a placeholder. Ids at or beyond the table
        // length were never issued by this dictionary.
        if (id.IsNone || id.Value >= (uint)_byId.Count)
        {
            path = string.Empty;
            return false;
        }

        // The cast cannot overflow: the bounds check above keeps the value below the list's int
        // count.
        path = _byId[(int)id.Value];
        return true;
    }

    /// <summary>Resolves a path id that must already be interned; an unknown or
    /// <see cref="PathId.None"/> id throws - resolve user input with <see cref="TryGetPath"/>.</summary>
    public string GetPath(PathId id) =>
        TryGetPath(id, out var path)
            ? path
            : throw new ArgumentOutOfRangeException(nameof(id), id, "no such interned path");

    /// <summary>The interned strings in id order (the on-disk path table).</summary>
    /// <returns>A point-in-time snapshot: path ids in order of first appearance
    /// (id <c>n</c> is element <c>n - 1</c>), excluding the None sentinel - so a
    /// dictionary rebuilt via <see cref="FromSnapshot"/> gives every path its
    /// original id. The snapshot is not affected by later interning.</returns>
    public IReadOnlyList<string> Snapshot()
    {
        using var _ = _gate.EnterScope();
        // Skip(1) drops the sentinel, so element n - 1 is id n. ToArray copies while the gate is
        // held, so later interning never shows up in the returned snapshot.
        return _byId.Skip(1).ToArray();
    }

    /// <summary>Rebuilds a dictionary from a snapshot (a loaded path table):
    /// the reserved names are interned first, in their fixed order, and then
    /// <paramref name="paths"/> are interned in order, so a path that was in
    /// the snapshot gets back exactly the id it had.</summary>
    /// <param name="paths">The strings in id order, excluding the None sentinel
    /// (the snapshot shape): element <c>i</c> is assigned id <c>i + 1</c>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="paths"/> is <c>null</c>.</exception>
    public static PathDictionary FromSnapshot(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // The constructor has already interned the reserved set. A snapshot always begins with
        // those same names, so re-interning them hits existing ids and each later path takes the
        // next slot.
        var dictionary = new PathDictionary();
        // Each element gets id i + 1 only while entries are distinct. A duplicate consumes no id,
        // so every entry after it would land one id lower. A null or empty entry throws from
        // Intern.
        foreach (var path in paths)
            dictionary.Intern(path);
        return dictionary;
    }
}
