using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// A width-k tuple of boxed values. Inner operators move k-tuples; only
/// pipeline breakers materialize them.
/// </summary>
public class Row
{
    public static Row Empty { get; } = new([]);

    // A width-1 row that needs no backing array.
    private sealed class SingleColumnRow : Row
    {
        /// <summary>
        /// Built through the private protected constructor, so the inherited array is empty and
        /// every reader is overridden.
        /// </summary>
        private readonly ElvitiaValue _value;

        public SingleColumnRow(ElvitiaValue value) => _value = value;

        public override int Length => 1;

        public override ElvitiaValue this[int index] =>
            index == 0 ? _value : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// A fresh one-element array on each call; writes to it never reach the row.
        /// </summary>
        public override ElvitiaValue[] Values => [_value];

        public override void CopyTo(ElvitiaValue[] destination, int offset) =>
            destination[offset] = _value;
    }

    private readonly ElvitiaValue[] _values;

    /// <summary>A one-value row.</summary>
    public static Row Single(ElvitiaValue value) => new SingleColumnRow(value);

    /// <summary>A one-value row carrying its source RID, for callers that need one.</summary>
    public static Row Single(ElvitiaValue value, Rid rid) => new SingleColumnRow(value) { Rid = rid };

    /// <summary>
    /// The values array. Like <see cref="Row.Empty"/> it MUST be treated as read-only.
    /// </summary>
    public virtual ElvitiaValue[] Values => _values;

    /// <summary>Column count — virtual so a width-1 row needs no backing array.</summary>
    public virtual int Length => _values.Length;

    /// <summary>The value at <paramref name="index"/>.</summary>
    public virtual ElvitiaValue this[int index] => _values[index];

    /// <summary>The source RID, carried by rows read off storage.</summary>
    public Rid Rid { get; init; }

    /// <summary>
    /// Only subclasses in this assembly can build an array-less row, and they must override every
    /// reader.
    /// </summary>
    private protected Row()
    {
        _values = [];
    }

    public Row(ElvitiaValue[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Stored without a copy, so the caller must not change the array afterwards.
        _values = values;
    }

    /// <summary>A width-k row of all-null padding for an outer join's unmatched side.</summary>
    public static Row Padding(int width)
    {
        // Width 1 uses the array-free row. Width 0 yields an empty row, and a negative width
        // throws on allocation.
        if (width == 1) return Single(ElvitiaValue.Null);
        var values = new ElvitiaValue[width];
        Array.Fill(values, ElvitiaValue.Null);
        return new Row(values);
    }

    /// <summary>Column-block concatenation of two rows, keeping the left row's RID.</summary>
    public static Row Concat(Row left, Row right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // A 2-column left row and a 3-column right row give 5 slots, with right starting at offset
        // 2. The result is always array-backed, even at width 1.
        var values = new ElvitiaValue[left.Length + right.Length];
        left.CopyTo(values, 0);
        right.CopyTo(values, left.Length);
        // The right row's RID is dropped.
        return new Row(values) { Rid = left.Rid };
    }

    /// <summary>Copies the values into <paramref name="destination"/> at <paramref name="offset"/>.</summary>
    public virtual void CopyTo(ElvitiaValue[] destination, int offset)
    {
        _values.CopyTo(destination, offset);
    }
}
