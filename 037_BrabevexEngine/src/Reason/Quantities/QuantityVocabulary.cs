using System.Globalization;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Quantities;

// The quantitative dimension. Quantities carry an exact physical Unit (unit math in UnitSystem) and a
// Dimension vector; the solver derives an unknown quantity from known ones. The unit words and number
// multipliers live in the per-language adapter; numbers themselves are language-neutral.

/// <summary>A physical dimension as exponent counts over base quantities [length, time, mass]. Equal vectors mean
/// equal dimensions; this is the subject domain's "physical type", and is compared/checked before any numeric work.</summary>
public readonly record struct Dimension(int Length, int Time, int Mass)
{
    public static readonly Dimension Scalar = new(0, 0, 0);      // pure number with no unit
    public static readonly Dimension LengthDim = new(1, 0, 0);   // m, cm, km, mm
    public static readonly Dimension TimeDim = new(0, 1, 0);     // s, min, hr
    public static readonly Dimension MassDim = new(0, 0, 1);     // g, kg
    public static readonly Dimension Speed = new(1, -1, 0);      // m/s, cm/min… — distance per time

    /// <summary>
    /// Multiplying dimensions adds exponents and dividing subtracts: Length / Time gives (1,-1,0),
    /// which is Speed.
    /// </summary>
    public static Dimension operator *(Dimension a, Dimension b) => new(a.Length + b.Length, a.Time + b.Time, a.Mass + b.Mass);
    public static Dimension operator /(Dimension a, Dimension b) => new(a.Length - b.Length, a.Time - b.Time, a.Mass - b.Mass);
}

/// <summary>A numeric quantity: the displayed <c>Value</c> in its <c>Unit</c>, an exact <c>SiValue</c>, and its <c>Dimension</c>. Unit
/// arithmetic (Multiply/Divide) combines the displayed values under a unit that names both operands, and the SI values alongside.</summary>
public sealed record Quantity(double Value, string Unit, Dimension Dimension, double SiValue)
{
    /// The value as it should be read back — integers shown without a decimal point.
    public string Display => string.Format(
        CultureInfo.InvariantCulture,
        Value == Math.Floor(Value) && Math.Abs(Value) < 1e15 ? "{0:N0} {1}" : "{0:N2} {1}",
        Value, Unit);

    /// <summary>
    /// Value is the ratio of the displayed values, which the unit text names, and SiValue the SI
    /// ratio: 120 cm over 2 s gives 60 "cm/(s)" and 0.6 m/s.
    /// </summary>
    public static Quantity Divide(Quantity a, Quantity b) => new(a.Value / b.Value, a.Unit + "/(" + b.Unit + ")", a.Dimension / b.Dimension, a.SiValue / b.SiValue);
    public static Quantity Multiply(Quantity a, Quantity b) => new(a.Value * b.Value, a.Unit + "·" + b.Unit, a.Dimension * b.Dimension, a.SiValue * b.SiValue);
}

/// A quantity together with the label it was given.
public sealed record LabeledQuantity(string Label, Quantity Quantity);

/// <summary>
/// Quantities gathered toward a target when one needed dimension is not yet known.
/// </summary>
public sealed record PendingQuantity(Dimension TargetDim, string TargetNoun, IReadOnlyList<LabeledQuantity> Have, Dimension MissingDim, string MissingNoun, string Gerund, string GoalPhrase);

/// A solving step: <c>A</c> and <c>B</c> through <c>Op</c> make <c>Result</c>. <c>Expression</c> is the derivation as text.
public sealed record SolveResult(Quantity Result, string Expression, LabeledQuantity A, LabeledQuantity B, char Op);

public static class QuantitativeSolver
{
    /// Finds a known quantity with the target dimension; otherwise derives it as the ratio or the product
    /// of two known quantities whose dimensions combine to the target.
    public static SolveResult? Solve(Dimension target, IReadOnlyList<LabeledQuantity> pool)
    {
        System.ArgumentNullException.ThrowIfNull(pool);
        foreach (var p in pool)
            if (p.Quantity.Dimension == target) return new SolveResult(p.Quantity, p.Label, p, null, ' ');           // copy
        for (var i = 0; i < pool.Count; i++)                                                                          // product / ratio
            for (var j = 0; j < pool.Count; j++)
            {
                if (i == j) continue;
                var a = pool[i]; var b = pool[j];
                // Ratio is tried before product for each ordered pair, so when both would reach
                // the target the ratio wins. A zero divisor is never used; that pair may still
                // form a product.
                if (b.Quantity.SiValue != 0 && a.Quantity.Dimension / b.Quantity.Dimension == target) return new SolveResult(Quantity.Divide(a.Quantity, b.Quantity), $"{a.Label} ÷ {b.Label}", a, b, '÷');
                // i < j takes each unordered pair once, since the product is commutative; the
                // ratio needs both orders, because a/b and b/a differ.
                if (i < j && a.Quantity.Dimension * b.Quantity.Dimension == target) return new SolveResult(Quantity.Multiply(a.Quantity, b.Quantity), $"{a.Label} × {b.Label}", a, b, '×');
            }
        return null;
    }
}


/// Understands a number + unit off the input: a <b>number</b> by its lexical shape (digits, so "1,200" counts),
/// an optional <b>multiplier</b> word after it ("30 million"), then the longest unit phrase of up to three words
/// the language recognizes. The unit words and multipliers live per-language (<c>NormalizeUnit</c>,
/// <c>NumberWordMultiplier</c>); numbers are the universal thing.
public static class QuantityExtractor
{
    public static IReadOnlyList<Quantity> Extract(ILanguage language, string prose)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentNullException.ThrowIfNull(prose);
        var tokens = prose.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var found = new List<Quantity>();
        for (var i = 0; i < tokens.Length; i++)
        {
            var number = ParseNumber(tokens[i]);
            // Non-numeric tokens are skipped. A number with no recognized unit after it produces
            // nothing.
            if (number is null) continue;
            var at = i + 1;
            // Factored language-naturally: `[number] [multiplier] [unit words]`. The optional
            // multiplier folds into the number up front; a phrase, a bare unit, and a unit's
            // shorthand all then resolve through the one `language` — trying longest first so
            // "square metres" beats "metres".
            if (at < tokens.Length && language.NumberWordMultiplier(TrimWordPunct(tokens[at]).ToLowerInvariant()) is double mult)
            {
                // The multiplier scales the number before unit lookup: "30 million m" gives
                // 30,000,000 m.
                number *= mult;
                at++;
            }
            // Tries three words first, then two, then one, clamped to the tokens left. The first
            // phrase that both normalizes and converts wins.
            for (var len = Math.Min(3, tokens.Length - at); len >= 1; len--)
            {
                var phrase = string.Join(' ', tokens[at..(at + len)]);
                if (language.NormalizeUnit(TrimWordPunct(phrase)) is not string unit) continue;
                // A phrase that normalizes but does not convert falls through to shorter phrases,
                // not straight to the next token.
                if (UnitSystem.From(number.Value, unit) is { } q)
                {
                    found.Add(q);
                    // Jumps the outer loop past the multiplier and unit words just consumed, so "5
                    // km" is not re-read with "km" as a new start.
                    i = at + len - 1;
                    break;
                }
            }
        }
        return found;
    }

    private static double? ParseNumber(string word)
    {
        // Commas are stripped before parsing, so "1,200" reads as 1200 regardless of culture.
        var t = TrimWordPunct(word).Replace(",", "");     // "120," / "1,200" count too
        // Only tokens starting with an ASCII digit count, so ".5" or "-3" are not read as numbers.
        if (t.Length == 0 || !char.IsAsciiDigit(t[0])     // a word's shape, not a lookup of it
            || word.TrimStart(',', ';', ':', '!', '?', '(', ')', '"', '\'').StartsWith('.'))
            return null;
        // Rejects infinities from oversized literals like "1e999", so only finite values reach
        // unit conversion.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
               ? v
               : null;
    }

    private static string TrimWordPunct(string word) => word.Trim('.', ',', ';', ':', '!', '?', '(', ')', '"', '\'');
}
