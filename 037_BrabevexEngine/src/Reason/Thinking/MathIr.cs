using System.Globalization;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Mutable var/equation store for the bounded arithmetic frame.
/// </summary>
public sealed class MathIr
{
    private readonly List<MathVar> _vars = new();
    private readonly List<MathConstraint> _constraints = new();

    public IReadOnlyList<MathVar> Vars => _vars;

    public IReadOnlyList<MathConstraint> Constraints => _constraints;

    public string? GoalId { get; set; }

    public string? LicenseNote { get; set; }

    /// <summary>
    /// Extensive vs intensive frame for waterfall scaling.
    /// </summary>
    public MathMeasureKind RootMeasure { get; set; }

    /// <summary>
    /// Grounds are appended in call order and Find returns the first match, so a reused id resolves
    /// to the earliest var.
    /// </summary>
    public MathVar AddGround(string id, double value, string? role = null, int? quantityIndex = null)
    {
        var v = new MathVar(id, value, role, quantityIndex);
        _vars.Add(v);
        return v;
    }

    public MathVar AddUnknown(string id, string? role = null)
    {
        var v = new MathVar(id, null, role, null);
        _vars.Add(v);
        return v;
    }

    public MathVar? Find(string id)
    {
        foreach (var v in _vars)
        {
            if (string.Equals(v.Id, id, StringComparison.Ordinal))
            {
                return v;
            }
        }

        return null;
    }

    public void AddConstraint(MathConstraint c)
    {
        ArgumentNullException.ThrowIfNull(c);
        _constraints.Add(c);
    }
}

public sealed class MathVar
{
    public MathVar(
        string id,
        double? value,
        string? role = null,
        int? quantityIndex = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id;
        Value = value;
        Role = role;
        QuantityIndex = quantityIndex;

        // NaN and infinities get no ground expression; such a var also reports IsKnown as false.
        if (value is { } v && double.IsFinite(v))
        {
            Expression = FormatGround(v);
        }
    }

    public string Id { get; }

    public double? Value { get; set; }

    /// <summary>Optional marquee role tag (e.g. family, speed-of-x).</summary>
    public string? Role { get; }

    /// <summary>Index of the input quantity when bound from input.</summary>
    public int? QuantityIndex { get; }

    /// <summary>
    /// Human-readable definition. Grounds: canonical ground
    /// (<c>8</c> not <c>8.0</c>). Derived rows may be filled after solve.
    /// </summary>
    public string? Expression { get; set; }

    /// <summary>True when the var carries a solved numeric value.</summary>
    public bool IsKnown => Value is { } v && double.IsFinite(v);

    private static string FormatGround(double value)
    {
        // Values within 1e-9 of a whole number print as that integer, for example 7.9999999999
        // gives "8" and 8.0 gives "8".
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
        {
            return Math.Round(value).ToString(CultureInfo.InvariantCulture);
        }

        // G15 keeps up to 15 significant digits with invariant culture, so 2.5 prints as "2.5"
        // whatever the locale.
        return value.ToString("G15", CultureInfo.InvariantCulture);
    }
}
