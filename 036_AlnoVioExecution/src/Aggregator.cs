using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// One aggregate's running state: COUNT, SUM, AVG, MIN or MAX over the values handed to
/// <see cref="Accumulate"/>. Null-like values are skipped; a DISTINCT aggregate sees each value
/// once. Over no values COUNT is 0 and the others are NULL.
/// </summary>
public sealed class Aggregator
{
    private enum SumKind { None, Integer, Decimal, Double }

    private readonly BuiltInFunction _function;
    private readonly SqlType _type;
    private readonly HashSet<ElvitiaValue>? _seen;
    private long _count;
    private SumKind _kind;
    private long _integerSum;
    private decimal _decimalSum;
    private double _doubleSum;
    private ElvitiaValue _extreme;

    private Aggregator(BuiltInFunction function, SqlType type, bool distinct)
    {
        _function = function;
        _type = type;
        _seen = distinct ? new HashSet<ElvitiaValue>() : null;
    }

    public static Aggregator Create(BoundAggregate aggregate)
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        return aggregate.Function is BuiltInFunction.Count or BuiltInFunction.Sum or BuiltInFunction.Avg
            or BuiltInFunction.Min or BuiltInFunction.Max
            ? new Aggregator(aggregate.Function, aggregate.Type, aggregate.IsDistinct)
            : throw new ElvitiaQueryException(aggregate.Function + " is not an aggregate");
    }

    public void Accumulate(ElvitiaValue value)
    {
        // Null-like values are dropped before the DISTINCT set sees them, so they never count,
        // COUNT included.
        if (value.IsNullLike) return;
        // A value already in the set is ignored entirely; the set grows by one entry per distinct
        // value.
        if (_seen is not null && !_seen.Add(value)) return;
        _count++;
        switch (_function)
        {
            case BuiltInFunction.Min:
            case BuiltInFunction.Max:
                // The first counted value seeds the extreme; comparisons begin with the second.
                if (_count == 1)
                {
                    _extreme = value;
                    break;
                }

                var comparison = value.CompareTo(_extreme);
                // Only a strictly smaller or larger value replaces it, so ties keep the earlier
                // one.
                if (_function == BuiltInFunction.Min ? comparison < 0 : comparison > 0) _extreme = value;
                break;
            case BuiltInFunction.Sum:
            case BuiltInFunction.Avg:
                Add(value);
                break;
        }
    }

    /// <summary>Adds a number, widening the sum from Int64 to Decimal (on overflow too) or Double as the values require.</summary>
    private void Add(ElvitiaValue value)
    {
        switch (value.TypeCode)
        {
            case ElvitiaTypeCode.Int64 when _kind is SumKind.None or SumKind.Integer:
                _kind = SumKind.Integer;
                try
                {
                    // checked turns Int64 overflow into an exception: Int64.MaxValue plus 1 moves
                    // the sum to Decimal instead of wrapping negative.
                    _integerSum = checked(_integerSum + value.AsInt64);
                }
                catch (OverflowException)
                {
                    _kind = SumKind.Decimal;
                    _decimalSum = (decimal)_integerSum + value.AsInt64;
                }
                break;
            // Reached by a Decimal value, or by an Int64 once the sum is already Decimal; an
            // integer sum is carried over first.
            case ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Decimal when _kind != SumKind.Double:
                if (_kind == SumKind.Integer) _decimalSum = _integerSum;
                _kind = SumKind.Decimal;
                _decimalSum += value.TypeCode == ElvitiaTypeCode.Int64 ? value.AsInt64 : value.AsDecimal;
                break;
            // Once a Double arrives the sum stays Double, and every later integer or decimal is
            // converted into it.
            case ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Decimal or ElvitiaTypeCode.Double:
                if (_kind == SumKind.Integer) _doubleSum = _integerSum;
                else if (_kind == SumKind.Decimal) _doubleSum = (double)_decimalSum;
                _kind = SumKind.Double;
                _doubleSum += value.TypeCode switch
                {
                    ElvitiaTypeCode.Int64 => value.AsInt64,
                    ElvitiaTypeCode.Decimal => (double)value.AsDecimal,
                    _ => value.AsDouble,
                };
                break;
            default:
                // Non-numeric input to SUM or AVG throws rather than being skipped.
                throw new ElvitiaQueryException(
                    $"{_function.ToString().ToUpperInvariant()} takes numbers, and this is {value.TypeCode}");
        }
    }

    /// <summary>
    /// COUNT is tested before the zero case, so an empty COUNT gives 0 while the rest give NULL.
    /// </summary>
    public ElvitiaValue Result => _function switch
    {
        BuiltInFunction.Count => ElvitiaValue.FromInt64(_count),
        _ when _count == 0 => ElvitiaValue.Null,
        BuiltInFunction.Min or BuiltInFunction.Max => _extreme,
        BuiltInFunction.Sum => _kind switch
        {
            SumKind.Integer => ElvitiaValue.FromInt64(_integerSum),
            SumKind.Decimal => ElvitiaValue.FromDecimal(_decimalSum),
            _ => ElvitiaValue.FromDouble(_doubleSum),
        },
        _ => Average(),
    };

    private ElvitiaValue Average()
    {
        // _count is never zero here, since Result returns NULL first.
        if (_kind == SumKind.Double) return ElvitiaValue.FromDouble(_doubleSum / _count);
        // The long and decimal operands make this decimal division: an integer sum of 7 over 2
        // values gives 3.5, not 3. With scale 2, an average of 0.125 becomes 0.13.
        var average = (_kind == SumKind.Integer ? _integerSum : _decimalSum) / _count;
        // An exact average is shaped to the scale the binder gave it (DECIMAL(18, 6)).
        return ElvitiaValue.FromDecimal(_type.Kind == SqlTypeKind.Decimal && _type.Scale > 0
            ? Math.Round(average, _type.Scale, MidpointRounding.AwayFromZero)
            : average);
    }
}
