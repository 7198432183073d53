using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using AlnoVio.Heap;
using AlnoVio.Execution.Vectorized;
using AlnoVio.Json;
using AlnoVio.Primitives;
using AlnoVio.Records;
using AlnoVio.Security;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// The leaf operator of every plan: walks the visibility-resolved live versions of a
/// table's heap, decodes each one, and yields it as a <see cref="Row"/>.
///
/// Typed columns are read as members straight off the record; the full <c>$</c> document
/// is decoded only when the scan materialises it. A column excluded by the column mask
/// surfaces as <c>Undefined</c>.
/// </summary>
public sealed class HeapScanOperator : QueryOperator
{
    private readonly HeapFile _heap;
    private readonly CatalogTable _table;
    private readonly CommitLog _commitLog;
    private ElvitiaTransaction _transaction;
    private AccessToken _token;
    private readonly bool _materialiseDocument;
    private readonly bool _transientRows;
    private ElvitiaValue[]? _transientValues;
    private readonly bool[]? _columnMask;

    public HeapScanOperator(HeapFile heap, CatalogTable table, ElvitiaTransaction transaction,
        CommitLog commitLog, AccessToken token, bool materialiseDocument = true,
        bool[]? columnMask = null, bool transientRows = false)
    {
        _heap = heap;
        _table = table;
        _commitLog = commitLog;
        _transaction = transaction;
        _token = token;
        _materialiseDocument = materialiseDocument;
        _transientRows = transientRows;
        _columnMask = columnMask;
    }

    public HeapScanOperator WithTransientRows() =>
        _transientRows ? this : new HeapScanOperator(_heap, _table, _transaction, _commitLog, _token, _materialiseDocument, _columnMask, transientRows: true);

    public override bool Reusable => true;

    /// <summary>
    /// Only the transaction and token are replaced; the column mask and the document flag stay as
    /// constructed, so a reused plan reads the same columns.
    /// </summary>
    public override void Rebind(in PlanBinding binding)
    {
        _transaction = binding.Transaction;
        _token = binding.Token;
        RowsRead = 0;
        MembersRead = 0;
        Executions = 0;
    }

    public bool[]? ColumnMask => _columnMask;

    public bool MaterialisesDocument => _materialiseDocument;

    /// <summary>True when <paramref name="slot"/> is a column of integer type.</summary>
    public bool IsIntegerColumn(int slot)
    {
        // The unsigned cast turns a negative slot into a huge value (−1 becomes 0xFFFFFFFF), so a
        // single comparison rejects both negative and too-large slots.
        if ((uint)slot >= (uint)_table.Columns.Count)
        {
            return false;
        }

        SqlTypeKind kind = _table.Columns[slot].Type.Kind;
        // Only the Int kind counts; other numeric kinds return false.
        return kind == SqlTypeKind.Integer;
    }

    /// <summary>
    /// The table this scan reads.
    /// </summary>
    public CatalogTable Table => _table;

    /// <summary>Heap members read directly from the record or its resolved payload instead of a full document decode. Exposed for the diagnostics counters.</summary>
    public long MembersRead { get; private set; }

    /// <summary>Full <c>$</c>-document materialisations — counted only when a column actually reads the document. Exposed for the diagnostics counters.</summary>
    public long DocumentsMaterialised { get; private set; }

    /// <summary>Live rows this scan has yielded downstream.</summary>
    public long RowsRead { get; private set; }

    /// <summary>How many times this operator's enumeration ran.</summary>
    public long Executions { get; private set; }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Executions++;
        bool stopped = false;
        IReadOnlyList<CatalogColumn> columns = _table.Columns;
        RecordSchema schema = _heap.Schema;
        Snapshot snapshot = _transaction.Snapshot;
        // The snapshot must be a local because a property cannot be passed by ref. The token is
        // passed as the field itself, so any change Scan makes to it stays on this operator until
        // the next Rebind.
        _heap.Scan(ref _token, ref snapshot, _commitLog, (rid, record) =>
        {
            // Requested between rows — a statement timeout or cancellation unwinds promptly even over a long scan.
            _transaction.Interrupt.ThrowIfRequested();
            // With transient rows one array is reused for every record, so each Row's values are
            // overwritten by the next record. A sink must copy anything it keeps beyond its own
            // call.
            ElvitiaValue[] values = _transientRows
                ? _transientValues ??= new ElvitiaValue[columns.Count]
                : new ElvitiaValue[columns.Count];
            // A record that is skipped is neither counted in RowsRead nor passed to the sink.
            if (!TryDecodeRecord(record, schema, values))
            {
                return true;
            }

            RowsRead++;
            if (!sink(new Row(values) { Rid = rid }))
            {
                stopped = true;
                return false; // consumer done (LIMIT)
            }

            return true;
        }, _transaction.Interrupt);
        // False only when the sink declined a row, so callers can tell an early stop from an
        // exhausted heap.
        return !stopped;
    }

    /// <summary>
    /// The vectorized producer path — drive the scan straight into <paramref name="batch"/>
    /// without materialising a <see cref="Row"/> per record.
    ///
    /// <para>A record with a spilled payload resolves it once per record, and each column
    /// then reads off the resolved bytes.</para>
    ///
    /// <para>On a full batch <paramref name="onFull"/> runs (the pipeline flushes downstream) and
    /// <c>false</c> stops the scan. <paramref name="rids"/> (a batch-capacity buffer) is filled
    /// with each staged row's heap RID.</para>
    /// </summary>
    public bool ProduceBatches(RowBatch batch, Rid[] rids, Func<bool> onFull)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(rids);
        ArgumentNullException.ThrowIfNull(onFull);
        // DecodeColumn fills every table column into the batch, so a narrower batch would be
        // written out of range.
        if (batch.Width != _table.Columns.Count)
        {
            throw new ArgumentException($"batch width {batch.Width} does not match table width {_table.Columns.Count}", nameof(batch));
        }

        Executions++;
        bool stopped = false;
        RecordSchema schema = _heap.Schema;
        int width = _table.Columns.Count;
        Snapshot snapshot = _transaction.Snapshot;
        _heap.Scan(ref _token, ref snapshot, _commitLog, (rid, record) =>
        {
            // Requested between rows — the vectorized scan unwinds promptly too.
            _transaction.Interrupt.ThrowIfRequested();
            if (!batch.TryOpenRow(out int row))
            {
                // onFull must free at least one row slot before it returns true; otherwise the
                // second open below fails and the scan throws rather than dropping the row.
                if (!onFull())
                {
                    stopped = true;
                    return false;
                }

                if (!batch.TryOpenRow(out row))
                {
                    throw new InvalidOperationException("batch flusher returned true without freeing a row slot");
                }
            }

            byte[]? spilled;
            // Resolving the spill once here lets every column of the row below read from the same
            // bytes.
            if (!TrySpill(record, schema, out spilled))
            {
                return true;
            }

            for (int index = 0; index < width; index++)
            {
                batch.Set(index, row, DecodeColumn(record, schema, index, spilled));
            }

            batch.CommitRow(row);
            // rids is indexed by batch row, so it must be at least the batch capacity. Once a
            // flush frees the slot, the next row opened there overwrites this entry.
            rids[row] = rid;
            RowsRead++;
            return true;
        }, _transaction.Interrupt);
        return !stopped;
    }

    /// <summary>
    /// Fused scan + sort collection: walk the heap inside the scan callback, evaluate
    /// the sort key, and copy only the sort key plus the projected source slots into caller
    /// arrays.
    /// </summary>
    public int CollectProjectedSort(int keySlot, int[] projectionSlots,
        out ElvitiaValue[][] projected, out ElvitiaValue[] sortKeys)
    {
        ArgumentNullException.ThrowIfNull(projectionSlots);
        Executions++;
        ValidateSortSlots(keySlot, projectionSlots);
        const int initialCapacity = 8192;
        var collected = new ElvitiaValue[initialCapacity][];
        var collectedKeys = new ElvitiaValue[initialCapacity];
        int count = 0;
        RecordSchema schema = _heap.Schema;
        int[] proj = projectionSlots;
        int projectWidth = projectionSlots.Length;
        Snapshot snapshot = _transaction.Snapshot;
        _heap.Scan(ref _token, ref snapshot, _commitLog, (rid, record) =>
        {
            // Interruption is checked only when the collected count is a multiple of 64 (0, 64,
            // 128, …), keeping the check off the per-row path.
            if ((count & 0x3F) == 0)
            {
                _transaction.Interrupt.ThrowIfRequested();
            }
            // Growth doubles both parallel arrays together (8192 → 16384 → 32768), so they always
            // have the same length. Entries at and beyond the returned count are unused.
            if (count == collected.Length)
            {
                int newSize = collected.Length * 2;
                Array.Resize(ref collected, newSize);
                Array.Resize(ref collectedKeys, newSize);
            }
            byte[]? spilled;
            if (!TrySpill(record, schema, out spilled))
            {
                return true;
            }

            ElvitiaValue key = ReadSortSlot(record, schema, keySlot, spilled);
            collectedKeys[count] = key;
            var row = new ElvitiaValue[projectWidth];
            for (int i = 0; i < projectWidth; i++)
            {
                int slot = proj[i];
                // The key column is read once and reused when it also appears in the projection.
                row[i] = slot == keySlot ? key : ReadSortSlot(record, schema, slot, spilled);
            }
            collected[count++] = row;
            RowsRead++;
            return true;
        }, _transaction.Interrupt);
        projected = collected;
        sortKeys = collectedKeys;
        return count;
    }

    /// <summary>Fused scan + sort collection for a <c>string</c>-returning key
    /// (<c>ORDER BY $.Name</c> and friends): the key is read from its typed slot when the
    /// schema has one, and arrives as a raw .NET string beside the
    /// <see cref="ElvitiaValue"/> projected row. A key that is not a string leaves a null
    /// text.</summary>
    public int CollectProjectedStringSort(int keySlot, int[] projectionSlots,
        out ElvitiaValue[][] projected, out string?[] texts)
    {
        ArgumentNullException.ThrowIfNull(projectionSlots);
        Executions++;
        ValidateSortSlots(keySlot, projectionSlots);
        const int initialCapacity = 8192;
        var collected = new ElvitiaValue[initialCapacity][];
        var collectedTexts = new string?[initialCapacity];
        int count = 0;
        RecordSchema schema = _heap.Schema;
        int[] proj = projectionSlots;
        int projectWidth = projectionSlots.Length;
        PathId keyPath = _table.Columns[keySlot].Path;
        bool hasKeySlot = schema.TryGetSlot(keyPath, out int keySchemaSlot);
        Snapshot snapshot = _transaction.Snapshot;
        _heap.Scan(ref _token, ref snapshot, _commitLog, (rid, record) =>
        {
            if ((count & 0x3F) == 0)
            {
                _transaction.Interrupt.ThrowIfRequested();
            }
            if (count == collected.Length)
            {
                int newSize = collected.Length * 2;
                Array.Resize(ref collected, newSize);
                Array.Resize(ref collectedTexts, newSize);
            }
            byte[]? spilled;
            if (!TrySpill(record, schema, out spilled))
            {
                return true;
            }

            // The typed slot read yields the string directly; otherwise the key is read
            // through the generic member path.
            string? text = null;
            ElvitiaValue key;
            // The typed slot yields the string without building a value first; the key value is
            // then created from that same string.
            if (hasKeySlot && RecordAccessor.TryGetStringAtSlot(record, schema, keySchemaSlot, out string typed))
            {
                text = typed;
                key = ElvitiaValue.FromString(typed);
            }
            else
            {
                key = ReadSortSlot(record, schema, keySlot, spilled);
                // A non-string key still goes into the projected row; only its text entry is null.
                text = key.TypeCode == Values.ElvitiaTypeCode.Utf8 ? key.AsString : null;
            }
            collectedTexts[count] = text;
            var row = new ElvitiaValue[projectWidth];
            for (int i = 0; i < projectWidth; i++)
            {
                int slot = proj[i];
                row[i] = slot == keySlot ? key : ReadSortSlot(record, schema, slot, spilled);
            }
            collected[count++] = row;
            RowsRead++;
            return true;
        }, _transaction.Interrupt);
        projected = collected;
        texts = collectedTexts;
        return count;
    }

    /// <summary>Per-column (ID, String) collection: the counterpart of
    /// <see cref="CollectProjectedStringSort"/> that drops the per-row projected
    /// <see cref="ElvitiaValue"/> arrays. A missing or non-integer ID reads as 0, a missing
    /// or non-string text as null.</summary>
    public int CollectIdStringSort(int idSlot, int stringSlot, out long[] ids, out string?[] texts)
    {
        Executions++;
        // Passing both slots as the projection validates idSlot as well as stringSlot.
        ValidateSortSlots(stringSlot, new[] { idSlot, stringSlot });
        const int initialCapacity = 8192;
        var collectedIds = new long[initialCapacity];
        var collectedTexts = new string?[initialCapacity];
        int count = 0;
        RecordSchema schema = _heap.Schema;
        PathId idPath = _table.Columns[idSlot].Path;
        PathId strPath = _table.Columns[stringSlot].Path;
        bool hasId = schema.TryGetSlot(idPath, out int idSchemaSlot);
        bool hasStr = schema.TryGetSlot(strPath, out int strSchemaSlot);
        Snapshot snapshot = _transaction.Snapshot;
        _heap.Scan(ref _token, ref snapshot, _commitLog, (rid, record) =>
        {
            if ((count & 0x3F) == 0)
            {
                _transaction.Interrupt.ThrowIfRequested();
            }
            if (count == collectedIds.Length)
            {
                int size = collectedIds.Length * 2;
                Array.Resize(ref collectedIds, size);
                Array.Resize(ref collectedTexts, size);
            }

            byte[]? spilled;
            if (!TrySpill(record, schema, out spilled))
            {
                return true;
            }

            // A missing or non-integer ID becomes 0, which cannot be told apart from a stored ID
            // of 0.
            long id = 0;
            if (hasId)
            {
                if (!RecordAccessor.TryGetInt64AtSlot(record, schema, idSchemaSlot, out id))
                {
                    id = 0;
                }
            }
            else
            {
                // The resolved payload is passed, so this fallback also reads members that
                // spilled to overflow.
                ElvitiaValue idValue = ReadSortSlot(record, schema, idSlot, spilled);
                if (idValue.TypeCode == ElvitiaTypeCode.Int64)
                {
                    id = idValue.AsInt64;
                }
            }

            string? text = null;
            if (hasStr)
            {
                if (RecordAccessor.TryGetStringAtSlot(record, schema, strSchemaSlot, out string typed))
                {
                    text = typed;
                }
            }
            else
            {
                ElvitiaValue strValue = ReadSortSlot(record, schema, stringSlot, spilled);
                text = strValue.TypeCode == ElvitiaTypeCode.Utf8 ? strValue.AsString : null;
            }

            collectedIds[count] = id;
            collectedTexts[count++] = text;
            RowsRead++;
            return true;
        }, _transaction.Interrupt);
        ids = collectedIds;
        texts = collectedTexts;
        return count;
    }

    /// <summary>Fused scan + sort collection keyed by a UTF-8 member slice
    /// (<c>ORDER BY $.User.Name</c> and friends): the UTF-8 of each row's key is
    /// copied into one shared append-only arena, so no per-row key string is allocated.
    /// A key that cannot be read as UTF-8 directly falls back to the exact key read; a
    /// non-string key is stored as null.</summary>
    public int CollectProjectedUtf8Sort(int keySlot, int[] projectionSlots,
        out ElvitiaValue[][] projected, out Utf8SortKeyArena keys)
    {
        ArgumentNullException.ThrowIfNull(projectionSlots);
        Executions++;
        ValidateSortSlots(keySlot, projectionSlots);
        const int initialCapacity = 8192;
        // 8192 × 12 = 98304 bytes, room for an average of 12 UTF-8 bytes per key before the arena
        // first grows.
        const int arenaBytes = initialCapacity * 12;
        var collected = new ElvitiaValue[initialCapacity][];
        var arena = new Utf8SortKeyArena(initialCapacity, arenaBytes);
        int count = 0;
        RecordSchema schema = _heap.Schema;
        int[] proj = projectionSlots;
        int projectWidth = projectionSlots.Length;
        // The zero-decode fast path: a member's UTF-8 bytes are copied straight into the
        // sort arena, with no ElvitiaValue materialisation per row.
        PathId keyPath = _table.Columns[keySlot].Path;
        // The whole document is not a single string member, so a document-column key always takes
        // the exact read below.
        bool keyIsDocument = _table.Columns[keySlot] == _table.DocumentColumn;
        Snapshot snapshot = _transaction.Snapshot;
        _heap.Scan(ref _token, ref snapshot, _commitLog, (rid, record) =>
        {
            if ((count & 0x3F) == 0)
            {
                _transaction.Interrupt.ThrowIfRequested();
            }
            if (count == collected.Length)
            {
                Array.Resize(ref collected, collected.Length * 2);
            }

            byte[]? spilled;
            if (!TrySpill(record, schema, out spilled))
            {
                return true;
            }

            ReadOnlySpan<byte> payload;
            if (!keyIsDocument && TryReadUtf8SortPayload(record, schema, keyPath, spilled, out payload))
            {
                // Counted here because this path does not go through ReadSortSlot, which does its
                // own counting.
                MembersRead++;
                arena.Add(payload);
            }
            else
            {
                ElvitiaValue key = ReadSortSlot(record, schema, keySlot, spilled);
                if (key.TypeCode == ElvitiaTypeCode.Utf8)
                {
                    arena.AddString(key.AsString);
                }
                else
                {
                    arena.AddNull();
                }
            }

            var row = new ElvitiaValue[projectWidth];
            for (int i = 0; i < projectWidth; i++)
            {
                // Unlike the other collectors, the key is not reused for a projected key slot;
                // every projected slot is read again.
                row[i] = ReadSortSlot(record, schema, proj[i], spilled);
            }
            collected[count++] = row;
            RowsRead++;
            return true;
        }, _transaction.Interrupt);
        projected = collected;
        // The lambda mutated the captured local itself, so this copy taken after the scan sees
        // every Add. Arena is a struct whose copies share arrays only until one of them grows, so
        // keep appending through a single instance.
        keys = arena;
        return count;
    }

    /// <summary>UTF-8 access to the string member at <paramref name="path"/> of the record:
    /// an inline member, the member's typed slot, or — for a spilled record — the member
    /// found in the resolved payload. False (with <paramref name="payload"/> empty) when the
    /// member cannot be read this way; the caller falls back to the exact key read.</summary>
    private static bool TryReadUtf8SortPayload(ReadOnlySpan<byte> record, RecordSchema schema,
        PathId path, byte[]? spilled, out ReadOnlySpan<byte> payload)
    {
        if (spilled is null)
        {
            return RecordAccessor.TryGetUtf8Payload(record, schema, path, out payload);
        }

        // With a spilled record the typed slot is tried first, and the member is looked for in the
        // resolved bytes only when no slot yields it.
        if (schema.TryGetSlot(path, out int slot)
            && RecordAccessor.TryGetColumnUtf8(record, schema, slot, out payload))
        {
            return true;
        }

        payload = default;
        ReadOnlySpan<byte> member = default;
        // An empty resolved payload has no members to find, so the caller falls back to the exact
        // key read.
        return spilled.Length != 0
            && DjsonReader.TryGetMember(spilled, path, out member)
            && DjsonReader.TryGetUtf8Payload(member, out payload);
    }

    /// <summary>Append-only byte arena with parallel offset/length arrays holding one
    /// UTF-8 sort key per row; a negative offset marks a missing key. The arrays grow by
    /// doubling.</summary>
    public struct Utf8SortKeyArena
    {
        private byte[] _bytes;
        private int _write;
        private int[] _offsets;
        private int[] _lengths;
        private int _count;

        /// <summary>Arena with <paramref name="capacity"/> row slots and
        /// <paramref name="arenaBytes"/> of UTF-8 key memory.</summary>
        public Utf8SortKeyArena(int capacity, int arenaBytes)
        {
            _bytes = new byte[arenaBytes];
            _write = 0;
            _offsets = new int[capacity];
            _lengths = new int[capacity];
            _count = 0;
        }

        public readonly int Count => _count;

        /// <summary>Appends an absent key (−1 sentinel).</summary>
        public void AddNull()
        {
            EnsureRow();
            _offsets[_count] = -1;
            _lengths[_count] = 0;
            _count++;
        }

        /// <summary>Appends a copy of the UTF-8 bytes in <paramref name="utf8"/>.</summary>
        public void Add(ReadOnlySpan<byte> utf8)
        {
            EnsureRow();
            EnsureBytes(utf8.Length);
            utf8.CopyTo(_bytes.AsSpan(_write));
            _offsets[_count] = _write;
            _lengths[_count] = utf8.Length;
            _write += utf8.Length;
            _count++;
        }

        /// <summary>Appends a .NET string's UTF-8 form.</summary>
        public void AddString(string text)
        {
            int utf8Length = Encoding.UTF8.GetByteCount(text);
            EnsureRow();
            EnsureBytes(utf8Length);
            Encoding.UTF8.GetBytes(text.AsSpan(), _bytes.AsSpan(_write, utf8Length));
            _offsets[_count] = _write;
            _lengths[_count] = utf8Length;
            _write += utf8Length;
            _count++;
        }

        public readonly bool IsNull(int index) => _offsets[index] < 0;

        /// <summary>
        /// Check IsNull first; a missing key has offset −1, and slicing at −1 throws.
        /// </summary>
        public readonly ReadOnlySpan<byte> SpanAt(int index) =>
            _bytes.AsSpan(_offsets[index], _lengths[index]);

        /// <summary>Sorts <paramref name="items"/> (and this arena's spans) in
        /// lockstep by byte comparison of the keys; a missing key sorts first ascending and
        /// last descending.</summary>
        public void SortWith<T>(T[] items, bool descending)
        {
            var refs = new Utf8KeyRef[_count];
            for (int i = 0; i < _count; i++)
            {
                refs[i] = new Utf8KeyRef(_offsets[i], _lengths[i]);
            }

            IComparer<Utf8KeyRef> comparer = descending
                ? new Utf8KeyRefComparer(_bytes, descending: true)
                : new Utf8KeyRefComparer(_bytes, descending: false);
            // Array.Sort is not stable, so rows whose keys compare equal may come out in any order
            // relative to each other. Only the offset and length pairs move with the items; the
            // arena bytes stay where they were written, and after the loop below SpanAt(i) again
            // describes the key of items[i]. items must hold at least Count entries.
            Array.Sort(refs, items, 0, _count, comparer);
            for (int i = 0; i < _count; i++)
            {
                _offsets[i] = refs[i].Offset;
                _lengths[i] = refs[i].Length;
            }
        }

        private void EnsureRow()
        {
            if (_count < _offsets.Length)
            {
                return;
            }

            // Offsets and lengths grow together so that every row index stays valid in both
            // arrays.
            int capacity = _offsets.Length * 2;
            Array.Resize(ref _offsets, capacity);
            Array.Resize(ref _lengths, capacity);
        }

        private void EnsureBytes(int need)
        {
            if (_write + need <= _bytes.Length)
            {
                return;
            }

            int capacity = _bytes.Length;
            // Doubles until the append fits: with 98304 bytes, 98000 written and 1000 needed, the
            // capacity becomes 196608.
            while (capacity < _write + need)
            {
                capacity *= 2;
            }

            Array.Resize(ref _bytes, capacity);
        }

        private readonly struct Utf8KeyRef
        {
            public Utf8KeyRef(int offset, int length)
            {
                Offset = offset;
                Length = length;
            }

            public int Offset { get; }

            public int Length { get; }
        }

        private sealed class Utf8KeyRefComparer : IComparer<Utf8KeyRef>
        {
            private readonly byte[] _arena;
            private readonly bool _descending;

            public Utf8KeyRefComparer(byte[] arena, bool descending)
            {
                _arena = arena;
                _descending = descending;
            }

            public int Compare(Utf8KeyRef x, Utf8KeyRef y)
            {
                // null (-1) sorts before any value: ascending first, descending last.
                int raw;
                if (x.Offset < 0)
                {
                    raw = y.Offset < 0 ? 0 : -1;
                }
                else if (y.Offset < 0)
                {
                    raw = 1;
                }
                else
                {
                    // Plain byte order of UTF-8 matches Unicode code point order, so this is an
                    // ordinal, case-sensitive comparison: "B" (0x42) sorts before "a" (0x61), and
                    // a prefix sorts before any longer key that extends it.
                    raw = _arena.AsSpan(x.Offset, x.Length)
                        .SequenceCompareTo(_arena.AsSpan(y.Offset, y.Length));
                }

                // Negating the whole result, the null cases included, is what moves a missing key
                // from first to last when descending.
                return _descending ? -raw : raw;
            }
        }
    }

    private void ValidateSortSlots(int keySlot, int[] projectionSlots)
    {
        int width = _table.Columns.Count;
        // The unsigned comparison rejects negative slots as well as slots at or beyond the width.
        if ((uint)keySlot >= (uint)width)
        {
            throw new ArgumentOutOfRangeException(nameof(keySlot));
        }

        for (int i = 0; i < projectionSlots.Length; i++)
        {
            if ((uint)projectionSlots[i] >= (uint)width)
            {
                throw new ArgumentOutOfRangeException(nameof(projectionSlots));
            }
        }
    }

    private ElvitiaValue ReadSortSlot(ReadOnlySpan<byte> record, RecordSchema schema, int index, byte[]? spilled)
    {
        CatalogColumn column = _table.Columns[index];
        if (ReferenceEquals(column, _table.DocumentColumn))
        {
            // Without materialisation the document column reads as Undefined here too, matching
            // DecodeColumn.
            if (!_materialiseDocument)
            {
                return ElvitiaValue.Undefined;
            }

            DocumentsMaterialised++;
            return DecodePayload(record, schema, spilled);
        }

        MembersRead++;
        return ReadMember(record, schema, column.Path, spilled);
    }

    /// <summary>
    /// Resolves a spilled record's payload once (one overflow-chain walk) so per-column
    /// reads are offset reads over bytes already in hand. Inline records — and spilled
    /// records whose needed columns all read from the primary slots — pass straight
    /// through with a null carrier.
    /// </summary>
    private bool TrySpill(ReadOnlySpan<byte> record, RecordSchema schema, out byte[]? spilled)
    {
        spilled = null;
        if (!RecordAccessor.IsPayloadOverflowed(record))
        {
            return true;
        }

        // A scan that never materialises the document can skip resolving the payload when
        // every requested column reads from the primary record's slots.
        if (!_materialiseDocument && NeededPinnedColumnsAreInSlots(record, schema))
        {
            return true;
        }

        spilled = _heap.TryResolvePayload(record, schema);
        return true;
    }

    /// <summary>
    /// True when every requested (non-document) column the scan will read resolves from
    /// the primary inline record alone. Column mask absent → every column.
    /// </summary>
    private bool NeededPinnedColumnsAreInSlots(ReadOnlySpan<byte> record, RecordSchema schema)
    {
        for (int index = 0; index < _table.Columns.Count; index++)
        {
            CatalogColumn column = _table.Columns[index];
            if (ReferenceEquals(column, _table.DocumentColumn))
            {
                // The document column is skipped because this check is only reached when the
                // document is not materialised.
                continue;
            }

            bool[]? mask = _columnMask;
            // Masked-out columns are never read, so they cannot force a payload resolution.
            if (mask is not null && !mask[index])
            {
                continue;
            }

            // The empty spill argument restricts the lookup to the primary record, so a hit proves
            // the column needs no payload resolution.
            if (!RecordAccessor.TryGetResolvedValue(record, schema, column.Path,
                    default, out _))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decode one candidate record into <paramref name="values"/>, one entry per output
    /// column: the document column through the payload decode, every other column as a
    /// heap member.
    /// </summary>
    private bool TryDecodeRecord(ReadOnlySpan<byte> record, RecordSchema schema, ElvitiaValue[] values)
    {
        byte[]? spilled;
        if (!TrySpill(record, schema, out spilled))
        {
            return false;
        }

        int count = _table.Columns.Count;
        for (int index = 0; index < count; index++)
        {
            values[index] = DecodeColumn(record, schema, index, spilled);
        }

        return true;
    }

    private ElvitiaValue DecodeColumn(ReadOnlySpan<byte> record, RecordSchema schema, int index, byte[]? spilled)
    {
        CatalogColumn column = _table.Columns[index];
        if (!ReferenceEquals(column, _table.DocumentColumn))
        {
            // The mask applies only to non-document columns; the document column is governed by
            // the materialise flag alone.
            bool[]? mask = _columnMask;
            if (mask is not null && !mask[index])
            {
                // A masked column is not counted in MembersRead.
                return ElvitiaValue.Undefined;
            }

            MembersRead++;
            return ReadMember(record, schema, column.Path, spilled);
        }

        if (!_materialiseDocument)
        {
            return ElvitiaValue.Undefined;
        }

        DocumentsMaterialised++;
        return DecodePayload(record, schema, spilled);
    }

    /// <inheritdoc />
    public override string Describe(BoundPrinter printer) => $"Scan {((CatalogObject)_table).QualifiedName}";

    /// <summary>
    /// Decodes the record's <c>$</c> document and pins its members to the record.
    /// <paramref name="spilled"/> is the resolved overflow payload, which takes precedence.
    /// An empty payload, or an overflowed payload that could not be resolved, decodes as
    /// <c>Undefined</c>.
    /// </summary>
    private static ElvitiaValue DecodePayload(ReadOnlySpan<byte> record, RecordSchema schema, byte[]? spilled)
    {
        if (spilled is not null)
        {
            // A resolved but empty payload decodes as Undefined, yet its members are still pinned
            // from the record.
            ElvitiaValue spilledDocument = spilled.Length == 0
                ? ElvitiaValue.Undefined
                : DjsonReader.Decode(spilled);
            return RecordAccessor.WithPinnedMembers(spilledDocument, record, schema);
        }

        if (RecordAccessor.IsPayloadOverflowed(record))
        {
            // The carrier's payload chain could not be resolved.
            return RecordAccessor.WithPinnedMembers(ElvitiaValue.Undefined, record, schema);
        }

        ReadOnlySpan<byte> payload = RecordAccessor.GetPayload(record, schema);
        ElvitiaValue document = payload.IsEmpty
            ? ElvitiaValue.Undefined
            : DjsonReader.Decode(payload);
        return RecordAccessor.WithPinnedMembers(document, record, schema);
    }

    /// <summary>
    /// Reads one column member directly from the record, or from the resolved overflow
    /// payload <paramref name="spilled"/> when there is one. An absent member reads as
    /// <c>Undefined</c>.
    /// </summary>
    private static ElvitiaValue ReadMember(ReadOnlySpan<byte> record, RecordSchema schema, PathId path, byte[]? spilled)
    {
        // An empty spill span means only the primary record is consulted.
        if (!RecordAccessor.TryGetResolvedValue(record, schema, path, spilled ?? Array.Empty<byte>(),
                out ElvitiaValue value))
        {
            return ElvitiaValue.Undefined;
        }

        return value;
    }
}
