using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Records;

/// <summary>
/// One pinned column: a path bound to a typed storage slot.
/// </summary>
public readonly record struct PinnedColumn(PathId Path, ElvitiaTypeCode TypeCode, bool IsNullable);

/// <summary>
/// The decode-time contract a <see cref="RecordHeader"/>-prefixed record's column block is
/// read under: an ordered list of <see cref="PinnedColumn"/>s, slot N being the Nth one.
/// A caller that has pinned nothing passes <see cref="Documentary"/> rather than
/// <see langword="null"/>, so decode logic never branches on "is there a schema" beyond
/// consulting <see cref="ColumnCount"/>.
/// </summary>
public sealed class RecordSchema
{
    /// <summary>
    /// The map is keyed by the raw path value and maps each path to its slot index.
    /// </summary>
    private readonly Dictionary<uint, int> _slotByPath;

    /// <summary>Creates a schema from an explicit slot list, keyed under <paramref name="schemaId"/>.</summary>
    public RecordSchema(uint schemaId, IReadOnlyList<PinnedColumn> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        SchemaId = schemaId;
        // The columns are copied, so later changes to the caller's list cannot shift slots under
        // this schema.
        Columns = [.. columns];
        _slotByPath = new Dictionary<uint, int>(columns.Count);
        for (var i = 0; i < columns.Count; i++)
        {
            // A duplicate path fails here rather than silently binding one path to two slots.
            if (!_slotByPath.TryAdd(columns[i].Path.Value, i))
            {
                throw new ArgumentException(
                    $"path {columns[i].Path} is pinned twice; a schema may bind each path to one slot",
                    nameof(columns));
            }
        }
    }

    /// <summary>The schema version this decode is under - matches <see cref="RecordHeader.SchemaId"/> on any record written under it.</summary>
    public uint SchemaId { get; }

    /// <summary>The pinned slots, slot N at index N (slots 0..<see cref="ColumnCount"/>).</summary>
    public IReadOnlyList<PinnedColumn> Columns { get; }

    public int ColumnCount => Columns.Count;

    /// <summary>Resolves a path to its slot; <paramref name="slot"/> is <c>-1</c> when the path is not pinned.</summary>
    public bool TryGetSlot(PathId path, out int slot)
    {
        if (_slotByPath.TryGetValue(path.Value, out slot))
        {
            return true;
        }

        // The out value is forced to -1 on a miss, never left at the default 0, which is a real
        // slot.
        slot = -1;
        return false;
    }

    /// <summary>The byte length of this schema's null bitmap - one bit per slot, rounded up.</summary>
    public int NullBitmapBytes => (ColumnCount + 7) / 8;

    /// <summary>
    /// The no-schema / all-dynamic fast path: zero pinned columns.
    /// </summary>
    public static RecordSchema Documentary { get; } = new(0, []);
}
