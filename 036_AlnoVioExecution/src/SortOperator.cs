using AlnoVio.Values;
using Binding = AlnoVio.Sql.Binding;
using Types = AlnoVio.Sql.Types;

namespace AlnoVio.Execution;

/// <summary>
/// Orders its input by one or more <see cref="SortKey"/>s. With <see cref="Top"/> set it
/// runs <i>bounded top-N</i> instead of a full sort: a heap of at most N decorated rows, in
/// O(rows · log N).
/// </summary>
public sealed class SortOperator : QueryOperator
{
    private readonly QueryOperator[] _inputs;
    private readonly QueryOperator _child;

    /// <summary>
    /// A non-null projection means each kept row holds only the projected outputs, so the
    /// bounded top-N heap keeps N <i>projected</i> rows instead of N full inputs.
    /// </summary>
    public SortOperator(
        QueryOperator child,
        IReadOnlyList<SortKey> keys,
        ExpressionEvaluator evaluator,
        long? top = null,
        IReadOnlyList<Binding.BoundExpression>? projection = null)
    {
        _child = child;
        Keys = keys;
        Evaluator = evaluator;
        Top = top;
        Projection = projection;
        // Built once so Inputs returns the same single-child list on every call.
        _inputs = new[] { _child };
    }

    /// <summary>The sort keys, most-significant first.</summary>
    public IReadOnlyList<SortKey> Keys { get; }

    /// <summary>The evaluator that materializes user sort-key expressions.</summary>
    public ExpressionEvaluator Evaluator { get; }

    /// <summary>
    /// The outputs this sort <i>keeps</i> from each input row. <c>null</c> means the input is its
    /// own output. Non-null (the <c>SELECT columns … ORDER BY expr</c> shape) means the sort
    /// evaluates these per row and emits only them; plain column references are read by slot
    /// (see <see cref="ExpressionEvaluator.TryResolveSlot"/>).
    /// </summary>
    public IReadOnlyList<Binding.BoundExpression>? Projection { get; }

    /// <summary>Whether this sort emits a projection rather than its input rows.</summary>
    public bool Projects => Projection is not null;

    /// <summary>How many sort-key expressions were evaluated.</summary>
    public long KeyEvaluations { get; private set; }

    /// <summary>Rows that reached the sort, i.e. how much input it buffered.</summary>
    public long RowsSeen { get; private set; }

    // ---- execution -------------------------------------------------------------

    /// <summary>
    /// The row limit pushed down into this sort, if any. When it is positive and fits an
    /// <see cref="int"/>, the sort keeps only that many rows in a bounded heap.
    /// </summary>
    public long? Top { get; }

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        // Counters are reset so a re-executed operator reports only this run.
        KeyEvaluations = 0;
        RowsSeen = 0;

        // A limit was pushed down: hold at most `Top` rows in a heap — O(n·log k), no full sort.
        if (Top is > 0 and < int.MaxValue)
            return ExecuteTopN(sink, (int)Top.Value);

        // One sort key: sort keys and rows as parallel arrays instead of decorated tuples.
        if (Keys.Count == 1)
            return ExecuteSingleKey(sink);

        var decorated = new List<(Row Row, ElvitiaValue[] Keys)>();
        _child.Execute(row =>
        {
            Interrupt?.ThrowIfRequested();
            decorated.Add((Keep(row), KeysOf(row)));
            return true;
        });

        RowsSeen = decorated.Count;
        // Memory is reserved after buffering, estimated as the row count times the cost of the
        // first row's width.
        if (decorated.Count > 0) Budget?.Reserve(decorated.Count * MemoryBudget.RowCost(decorated[0].Row.Length));

        // Keys were evaluated once per row above; the comparison only reads them.
        decorated.Sort(CompareDecorated);

        // A sink returning false stops emission, and Execute reports false.
        foreach (var (row, _) in decorated)
            if (!sink(row))
                return false;
        return true;
    }

    /// <summary>
    /// The one-sort-key plan (<c>select … order by expr</c>). When the key and every projected
    /// output resolve to plain column slots (see <see cref="ExpressionEvaluator.TryResolveSlot"/>),
    /// values are read straight from those slots; otherwise the key is evaluated per row. Rows
    /// that come out equal do not keep their pre-sort order.
    /// </summary>
    private bool ExecuteSingleKey(RowSink sink)
    {
        var descending = Keys[0].Descending;
        var keyExpr = Keys[0].Value;
        // Slot reads only when every projected output and the key itself resolve to a column slot.
        if (TryResolveProjectionSlots(out var projectionSlots)
            && Evaluator.TryResolveSlot(keyExpr, out var keySlot))
            return ExecuteSingleKeyBySlot(sink, keySlot, projectionSlots, descending, keyExpr.Type);
        return ExecuteSingleKeyEvaluated(sink, keyExpr, descending);
    }

    private bool ExecuteSingleKeyBySlot(
        RowSink sink,
        int keySlot,
        int[]? projectionSlots,
        bool descending,
        Types.SqlType keyType)
    {
        if (keyType.Kind == Types.SqlTypeKind.String)
            return ExecuteSingleKeyStringBySlot(sink, keySlot, projectionSlots, descending);

        // Heap scans collect the projected values and keys directly.
        if (projectionSlots is not null
            && TryCollectProjectedFromHeap(keySlot, projectionSlots, out var heapProjected, out var heapKeys, out var heapCount))
            return FinishSingleKeyProjectedSort(sink, heapProjected, heapKeys, heapCount, descending, keyType);

        if (projectionSlots is not null)
        {
            // Buffers start at 256 and double when full: 256, 512, 1024, and so on. Keys and rows
            // are resized together so index i pairs them.
            var projected = new ElvitiaValue[256][];
            var projectedKeys = new ElvitiaValue[256];
            var projectedCount = 0;
            var projectWidth = projectionSlots.Length;
            _child.Execute(row =>
            {
                Interrupt?.ThrowIfRequested();
                if (projectedCount == projected.Length)
                {
                    var grown = projected.Length * 2;
                    Array.Resize(ref projected, grown);
                    Array.Resize(ref projectedKeys, grown);
                }
                var key = row[keySlot];
                projectedKeys[projectedCount] = key;
                // The key is passed in so a projected key slot is not read from the row a second
                // time.
                projected[projectedCount++] = ProjectBySlots(row, key, keySlot, projectionSlots, projectWidth)
                    .Values;
                return true;
            });
            return FinishSingleKeyProjectedSort(sink, projected, projectedKeys, projectedCount, descending, keyType);
        }

        // Here projectionSlots is null, meaning there is no projection, so the input row itself is
        // kept.
        var rows = new Row[256];
        var sortKeys = new ElvitiaValue[256];
        var count = 0;
        _child.Execute(row =>
        {
            Interrupt?.ThrowIfRequested();
            if (count == rows.Length)
            {
                var grown = rows.Length * 2;
                Array.Resize(ref rows, grown);
                Array.Resize(ref sortKeys, grown);
            }
            var key = row[keySlot];
            sortKeys[count] = key;
            rows[count++] = row;
            return true;
        });

        return FinishSingleKeySort(sink, rows, sortKeys, count, descending, keyType);
    }

    private bool ExecuteSingleKeyStringBySlot(RowSink sink, int keySlot, int[]? projectionSlots, bool descending)
    {
        // Heap scans collect projected rows with their string or UTF-8 keys directly.
        if (projectionSlots is not null && _child is HeapScanOperator scan)
        {
            // When the key is itself projected, its text is collected as strings; otherwise keys
            // come back as UTF-8 bytes in the scan's arena.
            if (ProjectionIncludesSlot(projectionSlots, keySlot))
            {
                // Exactly two outputs, one being the key and the other an integer column, get a
                // dedicated id/text collector.
                if (projectionSlots.Length == 2
                    && TryFindCompanionIntSlot(keySlot, projectionSlots, out var idSlot, out var idProj, out var keyProj)
                    && scan.IsIntegerColumn(idSlot))
                {
                    var idCount = scan.CollectIdStringSort(idSlot, keySlot, out var ids, out var idTexts);
                    return FinishIdStringSort(sink, ids, idTexts, idCount, descending, idProj, keyProj);
                }

                var stringCount = scan.CollectProjectedStringSort(keySlot, projectionSlots, out var stringProjected, out var stringTexts);
                return FinishStringKeySort(sink, stringProjected, stringTexts, stringCount, descending);
            }

            var utf8Count = scan.CollectProjectedUtf8Sort(keySlot, projectionSlots, out var utf8Projected, out var utf8Keys);
            return FinishUtf8KeySort(sink, utf8Projected, utf8Keys, utf8Count, descending);
        }

        var projected = new ElvitiaValue[256][];
        var textsGrow = new string?[256];
        var count = 0;
        var projectWidth = projectionSlots?.Length ?? 0;
        _child.Execute(row =>
        {
            Interrupt?.ThrowIfRequested();
            if (count == projected.Length)
            {
                var grown = projected.Length * 2;
                Array.Resize(ref projected, grown);
                Array.Resize(ref textsGrow, grown);
            }
            var key = row[keySlot];
            // Keys that are not strings are stored as null texts, so they sort with the nulls:
            // first when ascending, last when descending.
            textsGrow[count] = key.TypeCode == ElvitiaTypeCode.Utf8 ? key.AsString : null;
            projected[count] = ProjectBySlots(row, key, keySlot, projectionSlots, projectWidth).Values;
            count++;
            return true;
        });

        return FinishStringKeySort(sink, projected, textsGrow, count, descending);
    }

    private static bool ProjectionIncludesSlot(int[] projectionSlots, int keySlot)
    {
        for (var i = 0; i < projectionSlots.Length; i++)
            if (projectionSlots[i] == keySlot)
                return true;
        return false;
    }

    /// <summary>
    /// The <c>select id, name order by name</c> shape: one projected slot <i>is</i> the key,
    /// the other is the companion (id) column.
    /// </summary>
    private static bool TryFindCompanionIntSlot(
        int keySlot,
        int[] projectionSlots,
        out int idSlot,
        out int idProj,
        out int keyProj)
    {
        idSlot = -1;
        idProj = -1;
        keyProj = -1;
        for (var i = 0; i < projectionSlots.Length; i++)
        {
            if (projectionSlots[i] == keySlot)
                keyProj = i;
            else
            {
                idSlot = projectionSlots[i];
                idProj = i;
            }
        }
        // Both positions must be found; if both projected slots are the key slot, idProj stays -1
        // and the shape is rejected.
        return keyProj >= 0 && idProj >= 0;
    }

    private bool TryCollectProjectedFromHeap(
        int keySlot,
        int[] projectionSlots,
        out ElvitiaValue[][] projected,
        out ElvitiaValue[] sortKeys,
        out int count)
    {
        projected = Array.Empty<ElvitiaValue[]>();
        sortKeys = Array.Empty<ElvitiaValue>();
        count = 0;
        if (_child is not HeapScanOperator scan)
            return false;
        // The scan allocates the arrays; count tells how many entries are filled.
        count = scan.CollectProjectedSort(keySlot, projectionSlots, out projected, out sortKeys);
        return true;
    }

    /// <summary>Sort projected rows by their string keys.</summary>
    private bool FinishStringKeySort(
        RowSink sink,
        ElvitiaValue[][] projected,
        string?[] texts,
        int count,
        bool descending)
    {
        // These counters report count for these sort paths too, including those that read keys
        // from slots.
        RowsSeen = count;
        KeyEvaluations = count;
        if (count > 0)
        {
            Budget?.Reserve(count * MemoryBudget.RowCost(projected[0].Length));
            // Ordinal UTF-16 compare can disagree with UTF-8 order when surrogates appear;
            // pick the comparer once for the whole sort.
            IComparer<string> comparer = AnySurrogate(texts, count)
                ? (descending ? StringKeyDescendingComparer.Instance : StringKeyAscendingComparer.Instance)
                : (descending ? OrdinalStringDescendingComparer.Instance : OrdinalStringAscendingComparer.Instance);
            // Array.Sort(keys, items) moves each projected row together with its text, and it is
            // not stable, so rows with equal text can come out in any order.
            Array.Sort(texts, projected, 0, count, comparer);
        }
        for (var i = 0; i < count; i++)
            if (!sink(new Row(projected[i])))
                return false;
        return true;
    }

    /// <summary>
    /// <c>select id, name order by name</c>: ids and names are sorted as parallel arrays and
    /// emitted as two-column rows.
    /// </summary>
    private bool FinishIdStringSort(
        RowSink sink, long[] ids, string?[] texts, int count, bool descending,
        int idProj, int keyProj)
    {
        RowsSeen = count;
        KeyEvaluations = count;
        if (count > 0)
        {
            // Each output row has two values, so the cost is based on a width of 2.
            Budget?.Reserve(count * MemoryBudget.RowCost(2));
            IComparer<string> comparer = AnySurrogate(texts, count)
                ? (descending ? StringKeyDescendingComparer.Instance : StringKeyAscendingComparer.Instance)
                : (descending ? OrdinalStringDescendingComparer.Instance : OrdinalStringAscendingComparer.Instance);
            Array.Sort(texts, ids, 0, count, comparer);
        }

        // In count-only draining, every output is the same two-column row with its values left at
        // their default; only the number of sink calls carries meaning.
        if (QueryOperator.DrainCountOnly)
        {
            var nullRow = new Row(new ElvitiaValue[2]);
            for (var i = 0; i < count; i++)
                if (!sink(nullRow))
                    return false;
            return true;
        }

        // One buffer and one row are refilled for every output, so each emitted row holds its
        // values only until the next sink call.
        var pair = new ElvitiaValue[2];
        var pairRow = new Row(pair);
        for (var i = 0; i < count; i++)
        {
            pair[idProj] = ElvitiaValue.FromInt64(ids[i]);
            // A null text comes from a non-string or null key and is emitted as SQL null.
            pair[keyProj] = texts[i] is null ? ElvitiaValue.Null : ElvitiaValue.FromTrustedString(texts[i]!);
            if (!sink(pairRow))
                return false;
        }
        return true;
    }

    /// <summary>True when any text contains surrogate chars, where ordinal UTF‑16 compare could disagree with UTF-8 order.</summary>
    private static bool AnySurrogate(string?[] texts, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var text = texts[i];
            if (text is null)
                continue;
            for (var c = 0; c < text.Length; c++)
                if (char.IsSurrogate(text[c]))
                    return true;
        }
        return false;
    }

    /// <summary>Sort projected rows by their UTF‑8 keys held in the scan's key arena.</summary>
    private bool FinishUtf8KeySort(
        RowSink sink,
        ElvitiaValue[][] projected,
        HeapScanOperator.Utf8SortKeyArena keys,
        int count,
        bool descending)
    {
        RowsSeen = count;
        KeyEvaluations = count;
        if (count > 0)
        {
            Budget?.Reserve(count * MemoryBudget.RowCost(projected[0].Length));
            // The arena reorders the projected rows together with their UTF-8 keys.
            keys.SortWith(projected, descending);
        }
        for (var i = 0; i < count; i++)
            if (!sink(new Row(projected[i])))
                return false;
        return true;
    }

    /// <summary>Copies the projected slots out of the input row, reusing the already-read key.</summary>
    private static Row ProjectBySlots(Row input, ElvitiaValue key, int keySlot, int[]? projectionSlots, int projectWidth)
    {
        // No projection: the input row is returned as-is, without a copy.
        if (projectionSlots is null)
            return input;

        var projected = new ElvitiaValue[projectWidth];
        for (var i = 0; i < projectWidth; i++)
        {
            var source = projectionSlots[i];
            projected[i] = source == keySlot ? key : input[source];
        }

        return new Row(projected);
    }

    /// <summary>Key expression is not a bare column-slot reference — evaluate it per row.</summary>
    private bool ExecuteSingleKeyEvaluated(RowSink sink, Binding.BoundExpression keyExpr, bool descending)
    {
        var rows = new Row[256];
        var sortKeys = new ElvitiaValue[256];
        var count = 0;
        _child.Execute(row =>
        {
            Interrupt?.ThrowIfRequested();
            if (count == rows.Length)
            {
                var grown = rows.Length * 2;
                Array.Resize(ref rows, grown);
                Array.Resize(ref sortKeys, grown);
            }
            // The key is evaluated on the full input row before Keep narrows it to the projected
            // outputs.
            sortKeys[count] = Evaluator.Evaluate(keyExpr, row);
            rows[count++] = Keep(row);
            return true;
        });

        return FinishSingleKeySort(sink, rows, sortKeys, count, descending, keyExpr.Type);
    }

    /// <summary>
    /// Sorts the rows by their parallel key array and emits the first <paramref name="count"/>.
    /// </summary>
    private bool FinishSingleKeySort(
        RowSink sink,
        Row[] rows,
        ElvitiaValue[] sortKeys,
        int count,
        bool descending,
        Types.SqlType keyType)
    {
        RowsSeen = count;
        KeyEvaluations = count;
        if (count > 0)
        {
            Budget?.Reserve(count * MemoryBudget.RowCost(rows[0].Length));
            // A string-typed key uses UTF-8 order between string values; any other pairing falls
            // back to value comparison.
            IComparer<ElvitiaValue> comparer = keyType.Kind == Types.SqlTypeKind.String
                ? (descending ? Utf8KeyDescendingComparer.Instance : Utf8KeyAscendingComparer.Instance)
                : (descending ? ElvitiaValueDescendingComparer.Instance : ElvitiaValueAscendingComparer.Instance);
            Array.Sort(sortKeys, rows, 0, count, comparer);
        }

        for (var i = 0; i < count; i++)
            if (!sink(rows[i]))
                return false;

        return true;
    }

    private bool FinishSingleKeyProjectedSort(
        RowSink sink,
        ElvitiaValue[][] projected,
        ElvitiaValue[] sortKeys,
        int count,
        bool descending,
        Types.SqlType keyType)
    {
        RowsSeen = count;
        KeyEvaluations = count;
        if (count > 0)
        {
            Budget?.Reserve(count * MemoryBudget.RowCost(projected[0].Length));
            IComparer<ElvitiaValue> comparer = keyType.Kind == Types.SqlTypeKind.String
                ? (descending ? Utf8KeyDescendingComparer.Instance : Utf8KeyAscendingComparer.Instance)
                : (descending ? ElvitiaValueDescendingComparer.Instance : ElvitiaValueAscendingComparer.Instance);
            Array.Sort(sortKeys, projected, 0, count, comparer);
        }

        for (var i = 0; i < count; i++)
            if (!sink(new Row(projected[i])))
                return false;
        return true;
    }

    private bool TryResolveProjectionSlots(out int[]? slots)
    {
        if (Projection is null)
        {
            slots = null;
            return true;
        }

        // A single output that is not a plain slot makes the whole projection fall back to
        // evaluation.
        var resolved = new int[Projection.Count];
        for (var i = 0; i < Projection.Count; i++)
        {
            if (!Evaluator.TryResolveSlot(Projection[i], out resolved[i]))
            {
                slots = null;
                return false;
            }
        }
        slots = resolved;
        return true;
    }

    /// <summary>
    /// Bounded top-N sort: maintain a max-heap keyed by the sort comparator (heap root is the
    /// "worst" kept row), so a row enters only if it beats the root. Total O(rows · log N) time
    /// with N rows held. Output stays globally sorted, same as a full sort + slice. For a
    /// projecting sort the heap keeps only the <i>projected</i> row.
    /// </summary>
    private bool ExecuteTopN(RowSink sink, int n)
    {
        if (Keys.Count == 1)
            return ExecuteTopNSingleKey(sink, n);

        var heap = new List<(Row Row, ElvitiaValue[] Keys)>(n);
        _child.Execute(row =>
        {
            Interrupt?.ThrowIfRequested();
            RowsSeen++;
            // Keys are evaluated on the full input row before projecting, because a key may read
            // columns that the projection drops.
            var keys = KeysOf(row);
            var output = Keep(row);
            if (heap.Count < n)
            {
                heap.Add((output, keys));
                if (heap.Count == n)
                {
                    // Heapify once full.
                    for (var i = n / 2 - 1; i >= 0; i--) SiftDown(heap, i, n);
                    // Memory is reserved once, when the heap first fills, estimated as N times the
                    // cost of the current row's width.
                    Budget?.Reserve(n * MemoryBudget.RowCost(output.Length));
                }
                return true;
            }

            // The root is the worst kept row. A new row replaces it only when it sorts strictly
            // earlier, so a row tying the root leaves the held row in place.
            if (CompareDecorated((output, keys), heap[0]) < 0)
            {
                heap[0] = (output, keys);
                SiftDown(heap, 0, n);
            }
            return true;
        });

        // The heap holds the N best rows in heap order only; this sort puts them in output order.
        heap.Sort(CompareDecorated);
        foreach (var (row, _) in heap)
            if (!sink(row))
                return false;
        return true;
    }

    /// <summary>
    /// The <c>… order by expr [desc] limit N</c> shape keeps ONE direct key per heap entry
    /// next to the output row instead of a decorated key array. Rows that tie at the cut may
    /// come out in any order.
    /// </summary>
    private bool ExecuteTopNSingleKey(RowSink sink, int n)
    {
        var heap = new List<(Row Row, ElvitiaValue Key)>(n);
        var descending = Keys[0].Descending;
        _child.Execute(row =>
        {
            Interrupt?.ThrowIfRequested();
            RowsSeen++;
            // Each row costs exactly one key evaluation here, and KeyEvaluations counts it.
            var key = Evaluator.Evaluate(Keys[0].Value, row);
            KeyEvaluations++;
            var output = Keep(row);
            if (heap.Count < n)
            {
                heap.Add((output, key));
                if (heap.Count == n)
                {
                    // This is the same bottom-up heapify as the multi-key path, ordered by the
                    // single key.
                    for (var i = n / 2 - 1; i >= 0; i--) SiftDownByKey(i, n);
                    Budget?.Reserve(n * MemoryBudget.RowCost(output.Length));
                }
                return true;
            }
            // Worst kept first: ascending keeps the smallest so the root must be worse (greater).
            if (Compare((output, key), heap[0]) < 0)
            {
                heap[0] = (output, key);
                SiftDownByKey(0, n);
            }
            return true;
        });

        // Heap order becomes output order; entries tied on the key come out in no fixed order.
        heap.Sort(Compare);
        foreach (var (row, _) in heap)
            if (!sink(row))
                return false;
        return true;

        int Compare((Row Row, ElvitiaValue Key) a, (Row Row, ElvitiaValue Key) b)
        {
            var c = a.Key.CompareTo(b.Key);
            return descending ? -c : c;
        }

        void SiftDownByKey(int index, int count)
        {
            while (true)
            {
                var worst = index;
                // Children of index i sit at 2i+1 and 2i+2. "Worst" means greater under the sort
                // order, which keeps the root the first row to evict.
                var left = 2 * index + 1;
                var right = left + 1;
                if (left < count && Compare(heap[left], heap[worst]) > 0) worst = left;
                if (right < count && Compare(heap[right], heap[worst]) > 0) worst = right;
                if (worst == index) return;
                (heap[index], heap[worst]) = (heap[worst], heap[index]);
                index = worst;
            }
        }
    }

    /// <summary>
    /// Evaluates every projected output against the input row; without a projection the row passes
    /// through.
    /// </summary>
    private Row Keep(Row input)
    {
        if (Projection is null)
            return input;
        var values = new ElvitiaValue[Projection.Count];
        for (var i = 0; i < Projection.Count; i++)
            values[i] = Evaluator.Evaluate(Projection[i], input);
        return new Row(values);
    }

    private ElvitiaValue[] KeysOf(Row row)
    {
        var keys = new ElvitiaValue[Keys.Count];
        for (var i = 0; i < Keys.Count; i++) keys[i] = Evaluator.Evaluate(Keys[i].Value, row);
        KeyEvaluations += Keys.Count;
        return keys;
    }

    /// <summary>
    /// Compares two already-decorated rows by every key in order — no expression re-evaluation.
    /// </summary>
    private int CompareDecorated((Row Row, ElvitiaValue[] Keys) a, (Row Row, ElvitiaValue[] Keys) b)
    {
        for (var i = 0; i < Keys.Count; i++)
        {
            // Keys are compared most-significant first; the first non-zero result decides, flipped
            // for a descending key.
            var c = a.Keys[i].CompareTo(b.Keys[i]);
            if (c != 0)
                return Keys[i].Descending ? -c : c;
        }
        return 0;
    }

    private void SiftDown(List<(Row Row, ElvitiaValue[] Keys)> heap, int index, int count)
    {
        while (true)
        {
            var worst = index;
            var left = 2 * index + 1;
            var right = left + 1;
            if (left < count && CompareDecorated(heap[left], heap[worst]) > 0) worst = left;
            if (right < count && CompareDecorated(heap[right], heap[worst]) > 0) worst = right;
            if (worst == index) break;
            (heap[index], heap[worst]) = (heap[worst], heap[index]);
            index = worst;
        }
    }

    public override string Describe(Binding.BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        // For example, "Sort a ASC, b DESC top 10; Project x, y", with each expression rendered by
        // the printer.
        var detail = "Sort " + string.Join(", ", Keys.Select(
            k => printer.Print(k.Value) + (k.Descending ? " DESC" : " ASC")));
        if (Top is { } top) detail += $" top {top}";
        if (Projection is not null)
            detail += "; Project " + string.Join(", ", Projection.Select(printer.Print));
        return detail;
    }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    private sealed class ElvitiaValueAscendingComparer : IComparer<ElvitiaValue>
    {
        public static readonly ElvitiaValueAscendingComparer Instance = new();

        public int Compare(ElvitiaValue x, ElvitiaValue y) => x.CompareTo(y);
    }

    private sealed class ElvitiaValueDescendingComparer : IComparer<ElvitiaValue>
    {
        public static readonly ElvitiaValueDescendingComparer Instance = new();

        /// <summary>
        /// Descending order is produced by swapping the arguments rather than negating the result.
        /// </summary>
        public int Compare(ElvitiaValue x, ElvitiaValue y) => y.CompareTo(x);
    }

    /// <summary>Nulls first, then UTF-8 order.</summary>
    private sealed class StringKeyAscendingComparer : IComparer<string>
    {
        public static readonly StringKeyAscendingComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // Null texts sort before every string here; the descending comparers put them last.
            if (x is null)
                return y is null ? 0 : -1;
            if (y is null)
                return 1;
            return ElvitiaValue.CompareUtf8(x, y);
        }
    }

    /// <summary>Reverse of <see cref="StringKeyAscendingComparer"/>: nulls last.</summary>
    private sealed class StringKeyDescendingComparer : IComparer<string>
    {
        public static readonly StringKeyDescendingComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (x is null)
                return y is null ? 0 : 1;
            if (y is null)
                return -1;
            return ElvitiaValue.CompareUtf8(y, x);
        }
    }

    /// <summary>Nulls first, then ordinal order.</summary>
    private sealed class OrdinalStringAscendingComparer : IComparer<string>
    {
        public static readonly OrdinalStringAscendingComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (x is null)
                return y is null ? 0 : -1;
            if (y is null)
                return 1;
            return string.CompareOrdinal(x, y);
        }
    }

    /// <summary>Reverse of <see cref="OrdinalStringAscendingComparer"/>: nulls last.</summary>
    private sealed class OrdinalStringDescendingComparer : IComparer<string>
    {
        public static readonly OrdinalStringDescendingComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (x is null)
                return y is null ? 0 : 1;
            if (y is null)
                return -1;
            return string.CompareOrdinal(y, x);
        }
    }

    /// <summary>Compares two string values in UTF-8 order, anything else by value.</summary>
    private sealed class Utf8KeyAscendingComparer : IComparer<ElvitiaValue>
    {
        public static readonly Utf8KeyAscendingComparer Instance = new();

        public int Compare(ElvitiaValue x, ElvitiaValue y)
        {
            // Only two string values use UTF-8 order; mixed or non-string pairs use
            // ElvitiaValue.CompareTo.
            if (x.TypeCode == ElvitiaTypeCode.Utf8 && y.TypeCode == ElvitiaTypeCode.Utf8)
                return ElvitiaValue.CompareUtf8(x.AsString, y.AsString);
            return x.CompareTo(y);
        }
    }

    /// <summary>Reverse of <see cref="Utf8KeyAscendingComparer"/>.</summary>
    private sealed class Utf8KeyDescendingComparer : IComparer<ElvitiaValue>
    {
        public static readonly Utf8KeyDescendingComparer Instance = new();

        public int Compare(ElvitiaValue x, ElvitiaValue y)
        {
            if (x.TypeCode == ElvitiaTypeCode.Utf8 && y.TypeCode == ElvitiaTypeCode.Utf8)
                return ElvitiaValue.CompareUtf8(y.AsString, x.AsString);
            return y.CompareTo(x);
        }
    }
}
