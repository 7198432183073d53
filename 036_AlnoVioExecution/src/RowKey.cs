using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// A row's values lifted into a key with structural equality, for hash-based grouping and
/// de-duplication.
///
/// Two keys are equal when their lengths are equal and, slot by slot, their
/// <see cref="ElvitiaValue.TypeCode"/> and <see cref="ElvitiaValue.Equals(object?)"/> agree. A
/// null value array counts as empty. The hash combines the hash of every slot.
/// </summary>
public readonly struct RowKey : IEquatable<RowKey>
{
    private readonly ElvitiaValue[] _values;

    public RowKey(Row row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The key keeps the array that row.Values returns. A later write to that array changes
        // this key's equality and hash.
        _values = row.Values;
    }

    public RowKey(ElvitiaValue[] values)
    {
        _values = values;
    }

    public bool Equals(RowKey other)
    {
        var left = _values ?? Array.Empty<ElvitiaValue>();
        var right = other._values ?? Array.Empty<ElvitiaValue>();
        if (left.Length != right.Length)
            return false;
        for (int i = 0; i < left.Length; i++)
        {
            // A differing TypeCode makes the slots unequal even when Equals would accept the pair.
            if (left[i].TypeCode != right[i].TypeCode || !left[i].Equals(right[i]))
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is RowKey other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // A null array hashes like an empty one. So default(RowKey) equals a key over an empty
        // array, and both hash the same.
        foreach (var value in _values ?? Array.Empty<ElvitiaValue>())
            hash.Add(value);
        return hash.ToHashCode();
    }

    public static bool operator ==(RowKey left, RowKey right) => left.Equals(right);

    public static bool operator !=(RowKey left, RowKey right) => !left.Equals(right);
}
