namespace Brabevex.Engine.Reason.Quantities;

/// <summary>
/// Unit math for the canonical unit symbols the language adapters normalize to (<c>NormalizeUnit</c>):
/// each base symbol has its SI factor and <see cref="Dimension"/>; a compound "N/T" divides both.
/// </summary>
public static class UnitSystem
{
    private static readonly Dictionary<string, (double Factor, Dimension Dim)> Base = new(StringComparer.Ordinal)
    {
        ["mm"] = (0.001, Dimension.LengthDim),
        ["cm"] = (0.01, Dimension.LengthDim),
        ["m"] = (1, Dimension.LengthDim),
        ["km"] = (1000, Dimension.LengthDim),
        ["ft"] = (0.3048, Dimension.LengthDim),
        ["mi"] = (1609.344, Dimension.LengthDim),
        ["s"] = (1, Dimension.TimeDim),
        ["min"] = (60, Dimension.TimeDim),
        ["h"] = (3600, Dimension.TimeDim),
        ["day"] = (86400, Dimension.TimeDim),
        ["wk"] = (604800, Dimension.TimeDim),
        ["mo"] = (2629746, Dimension.TimeDim),   // a twelfth of the Gregorian year
        ["yr"] = (31556952, Dimension.TimeDim),  // 365.2425 days
        ["g"] = (0.001, Dimension.MassDim),
        ["kg"] = (1, Dimension.MassDim),
        ["lb"] = (0.45359237, Dimension.MassDim),
    };

    /// <summary>The SI factor and dimension of a unit symbol ("km", "km/h"); null when unknown.</summary>
    public static (double Factor, Dimension Dim)? Resolve(string unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        if (Base.TryGetValue(unit, out var b)) return b;
        int slash = unit.IndexOf('/');
        if (slash <= 0 || slash == unit.Length - 1) return null;
        if (Resolve(unit[..slash]) is not { } num || Resolve(unit[(slash + 1)..]) is not { } den) return null;
        return (num.Factor / den.Factor, num.Dim / den.Dim);
    }

    /// <summary><paramref name="value"/> in <paramref name="unit"/> as a quantity with its SI value; null for an unknown unit.</summary>
    public static Quantity? From(double value, string unit)
        => Resolve(unit) is { } r ? new Quantity(value, unit, r.Dim, value * r.Factor) : null;
}
