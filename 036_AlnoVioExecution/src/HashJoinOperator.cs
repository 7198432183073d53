/*
 * Performs an inner equijoin. One input is run to completion into a hash table keyed on the join
 * columns. The other input is then streamed, and each of its rows is paired with every stored row
 * of equal key. Output rows always place the left input's columns first, whichever side is built.
 * Rows whose key column is absent, null-like or undefined never enter the table and never match.
 */
using System.Collections.Immutable;
using AlnoVio.Execution.Optimization;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Equijoin build/probe operator that preserves logical-left concatenation.</summary>
public sealed class HashJoinOperator : QueryOperator
{
    private readonly QueryOperator _left, _right;
    private readonly IReadOnlyList<EquijoinKeys.Pair> _keys;
    private readonly QueryOperator[] _inputs;
    private readonly int _leftWidth, _rightWidth;
    private readonly bool _buildLeft;
    public HashJoinOperator(
        QueryOperator left, QueryOperator right, IReadOnlyList<EquijoinKeys.Pair> keys,
        int leftWidth, int rightWidth, bool buildLeft)
    { _left = left; _right = right; _keys = keys; _leftWidth = leftWidth; _rightWidth = rightWidth; _buildLeft = buildLeft; _inputs = [_left, _right]; }
    public long BuildRows { get; private set; }
    public long ProbeRows { get; private set; }
    public long RowsMaterialised { get; private set; }
    public bool BuildsLeft => _buildLeft;

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (_keys.Count == 0) throw new InvalidOperationException("a hash join needs at least one equijoin key");
        BuildRows = ProbeRows = RowsMaterialised = 0;
        var table = new Dictionary<JoinKey, List<Row>>();
        var build = _buildLeft ? _left : _right;
        var probe = _buildLeft ? _right : _left;
        // The build callback always returns true, so the whole build input is consumed before
        // probing. Rows with an unusable key still count in BuildRows.
        build.Execute(row => {
            BuildRows++;
            if (!TryKey(row, _buildLeft, out JoinKey key)) return true;
            if (!table.TryGetValue(key, out var list)) { list = []; table[key] = list; }
            list.Add(row);
            return true;
        });
        // The reservation is made once, after the build, as row count times the per-row cost for
        // the build side's width.
        Budget?.Reserve(BuildRows * MemoryBudget.RowCost(_buildLeft ? _leftWidth : _rightWidth));
        return probe.Execute(probeRow =>
        {
            Interrupt?.ThrowIfRequested();
            ProbeRows++;
            if (!TryKey(probeRow, !_buildLeft, out JoinKey key) || !table.TryGetValue(key, out var list)) return true;
            foreach (var buildRow in list)
            {
                // Argument order keeps the left-then-right layout whichever side was built.
                var output = _buildLeft ? Row.Concat(buildRow, probeRow) : Row.Concat(probeRow, buildRow);
                RowsMaterialised++;
                // A false from the sink ends the probe, and that false becomes the result of
                // Execute.
                if (!sink(output)) return false;
            }
            return true;
        });
    }

    public override string Describe(Sql.Binding.BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        string side = _buildLeft ? "build left" : "build right";
        var keys = _keys.Select(pair => $"#{pair.LeftSlot}=#{pair.RightSlot}");
        return "HashJoin (" + side + ") on " + string.Join(", ", keys);
    }
    private bool TryKey(Row row, bool fromLeft, out JoinKey key)
    {
        var values = new ElvitiaValue[_keys.Count];
        for (int i = 0; i < _keys.Count; i++)
        {
            // Key slots use the joined row's numbering, so a right slot is shifted back by the
            // left width. With leftWidth 3 and RightSlot 4, the right row's column 1 is read.
            var pair = _keys[i]; int ordinal = fromLeft ? pair.LeftSlot : pair.RightSlot - _leftWidth;
            if ((uint)ordinal >= (uint)row.Length) { key = default; return false; }
            var value = row[ordinal];
            if (value.IsNullLike || value.IsUndefined) { key = default; return false; }
            values[i] = value;
        }
        key = new JoinKey(values);
        return true;
    }
    /// <summary>
    /// Equality compares the key values in order, and the hash combines them in the same order, so
    /// keys match only when every position is equal.
    /// </summary>
    private readonly struct JoinKey(ElvitiaValue[] values) : IEquatable<JoinKey>
    {
        private readonly ElvitiaValue[] _values = values;
        public bool Equals(JoinKey other)
        {
            var a = _values; var b = other._values;
            if (a is null || b is null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }
        public override bool Equals(object? obj) => obj is JoinKey key && Equals(key);
        public override int GetHashCode() { var hash = new HashCode(); foreach (var value in _values) hash.Add(value); return hash.ToHashCode(); }
    }
}
