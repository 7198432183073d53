using System.Collections.Immutable;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// A table or collection definition.
/// </summary>
public sealed record CatalogTable(
    ObjectId Id,
    string Schema,
    string Name,
    IReadOnlyList<CatalogColumn> Columns,
    CatalogColumn? DocumentColumn,
    IReadOnlyList<CatalogIndex> Indexes,
    IReadOnlyList<CatalogCheck> Checks,
    IndexingPolicy? IndexingPolicy = null,
    IReadOnlyList<CatalogForeignKey>? ForeignKeys = null,
    IReadOnlyList<CatalogColumn>? RetiredColumns = null) : CatalogObject(Id, Schema, Name)
{
    private CatalogColumn[]? _requiredColumns;
    private IReadOnlyList<CatalogColumn>? _requiredColumnsSource;

    /// <summary>
    /// Gets the <see cref="IReadOnlyList{T}"/> of <see cref="CatalogColumn"/>
    /// that are required (non-nullable) and not the document column, in
    /// declaration order. Cached and built on first access.
    /// </summary>
    public IReadOnlyList<CatalogColumn> RequiredColumns
    {
        get
        {
            // The cache is valid only for the exact Columns list it was built from. A `with` copy
            // that swaps Columns carries the old cached array over, and this reference check
            // forces a rebuild.
            if (_requiredColumns is not null && ReferenceEquals(_requiredColumnsSource, Columns))
            {
                return _requiredColumns;
            }
            // The first pass counts matches so the result array is sized exactly and the second
            // pass fills it without resizing.
            var count = 0;
            var columns = Columns;
            var documentColumn = DocumentColumn;
            for (var i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                // The document column is excluded even when it is required.
                if (column.IsRequired && !ReferenceEquals(column, documentColumn))
                {
                    count++;
                }
            }
            if (count is 0)
            {
                // When no column qualifies, including when Columns is empty, an empty array is
                // cached and returned.
                _requiredColumns = [];
                _requiredColumnsSource = columns;
                return _requiredColumns;
            }
            var required = new CatalogColumn[count];
            var w = 0;
            for (var i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                if (column.IsRequired && !ReferenceEquals(column, documentColumn))
                {
                    required[w++] = column;
                }
            }
            _requiredColumns = required;
            _requiredColumnsSource = columns;
            return required;
        }
    }

    /// <summary>
    /// Gets the non-null <see cref="IReadOnlyList{T}"/> of
    /// historical columns on this object, in the order they were retired.
    /// These columns are no longer part of the active row shape, but they
    /// reserve discriminator words in the value-row layout so that on-disk
    /// store bytes from older schema versions continue to parse.
    /// </summary>
    public IReadOnlyList<CatalogColumn> Retired => RetiredColumns ?? [];

    /// <summary>
    /// Compares the declared members only; the lazily built RequiredColumns cache is ignored.
    /// </summary>
    public bool Equals(CatalogTable? other) =>
        base.Equals(other)
        && object.Equals(Columns, other!.Columns)
        && object.Equals(DocumentColumn, other.DocumentColumn)
        && object.Equals(Indexes, other.Indexes)
        && object.Equals(Checks, other.Checks)
        && object.Equals(IndexingPolicy, other.IndexingPolicy)
        && object.Equals(ForeignKeys, other.ForeignKeys)
        && object.Equals(RetiredColumns, other.RetiredColumns);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(base.GetHashCode(), Columns, DocumentColumn, Indexes, Checks, IndexingPolicy, ForeignKeys, RetiredColumns);

    /// <summary>
    /// Gets the layout columns for the value-row codec: the active columns
    /// plus the retired columns, ordered by their per-object ordinal.
    /// </summary>
    public IEnumerable<CatalogColumn> LayoutColumns => Columns.Concat(Retired).OrderBy(column => column.Ordinal);

    /// <summary>
    /// Gets the ordinal that the next column on this object will receive.
    /// This is one greater than the highest ordinal used by any column,
    /// whether active or retired.
    /// </summary>
    public int NextOrdinal => Columns.Concat(Retired).Select(column => column.Ordinal + 1).DefaultIfEmpty().Max();

    /// <summary>
    /// Gets the indexing policy in effect for this object. When no policy is
    /// declared, collections use <see cref="IndexingPolicy.IndexEverything"/>
    /// and tables use <see cref="IndexingPolicy.Declared"/>.
    /// </summary>
    public IndexingPolicy Policy => IndexingPolicy ?? (IsCollection
        ? IndexingPolicy.IndexEverything
        : IndexingPolicy.Declared);

    /// <inheritdoc />
    public override AlnoVio.Sql.Ast.ObjectKind Kind => IsCollection
        ? AlnoVio.Sql.Ast.ObjectKind.Collection
        : AlnoVio.Sql.Ast.ObjectKind.Table;
    /// <summary>
    /// Whether this is a collection depends only on having a document column.
    /// </summary>
    public bool IsCollection => DocumentColumn is not null;
    /// <summary>
    /// This is the first index flagged as primary key, or null when none is.
    /// </summary>
    public CatalogIndex? PrimaryKey => Indexes.FirstOrDefault(index => index.IsPrimaryKey);

    /// <summary>
    /// Attempts to resolve the column with the specified name, matched case-insensitively.
    /// </summary>
    public bool TryGetColumn(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CatalogColumn? column)
    {
        foreach (var candidate in Columns)
        {
            // Names are compared ignoring ASCII case. If two columns differ only in case, the
            // first in declaration order wins.
            if (SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(candidate.Name, name))
            {
                column = candidate;
                return true;
            }
        }
        column = null;
        return false;
    }

    /// <summary>
    /// Resolves the ordered <see cref="PathId"/> key of a declared index over
    /// this object's columns, or <see langword="null"/> when any of its columns is
    /// not a current column (for example an undeclared <c>_id</c> discriminator).
    /// </summary>
    public IReadOnlyList<PathId>? PathsOf(CatalogIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        // Paths follow the index's column order, which is the key order.
        var paths = new PathId[index.Columns.Count];
        for (var i = 0; i < index.Columns.Count; i++)
        {
            if (!TryGetColumn(index.Columns[i].Column, out var column))
            {
                // One unresolved column voids the whole key, so the caller never gets a partial
                // key.
                return null;
            }
            paths[i] = column.Path;
        }
        return paths;
    }

    /// <summary>
    /// Resolves the extra <see cref="PathId"/>s a secondary <paramref name="index"/>
    /// should carry for a <em>covering</em> scan: the paths of this object's
    /// primary-key columns that are not already in <paramref name="keyPaths"/>.
    /// Primary-key columns that are not current columns are skipped.
    /// <see langword="null"/> when the index is the primary key itself, the
    /// object has no primary key, or no extra paths are needed.
    /// </summary>
    public IReadOnlyList<PathId>? CoveringPathsOf(CatalogIndex index, IReadOnlyList<PathId> keyPaths)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(keyPaths);
        // The primary index already holds its own key, so it gets no covering paths and returns
        // null just as an object without a primary key does.
        var primary = index.IsPrimaryKey ? null : PrimaryKey;
        if (primary is null)
        {
            return null;
        }
        var extra = new List<PathId>(primary.Columns.Count);
        for (var i = 0; i < primary.Columns.Count; i++)
        {
            if (!TryGetColumn(primary.Columns[i].Column, out var column))
            {
                // A primary-key column that isn't a current column (e.g. `_id`) is skipped.
                continue;
            }
            // For example, with key paths [b] and primary key (a, b), only a's path is added as
            // extra.
            var alreadyCarried = false;
            for (var k = 0; k < keyPaths.Count; k++)
            {
                if (keyPaths[k] == column.Path)
                {
                    alreadyCarried = true;
                    break;
                }
            }
            if (!alreadyCarried)
            {
                extra.Add(column.Path);
            }
        }
        // Null rather than an empty list means the caller has nothing extra to carry.
        return extra.Count > 0 ? extra : null;
    }
}
