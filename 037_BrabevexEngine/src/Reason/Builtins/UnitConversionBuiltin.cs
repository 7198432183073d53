/*
 * Converts a number between units of the same kind using a fixed local table. TryMatch tokenizes
 * the prompt, splits glued values such as "5m", and accepts three phrasings: "convert n X to Y",
 * "what is/whats n X in Y" and "how many Y are in n X". A phrasing is accepted only when both unit
 * phrases resolve through LookupUnit. TryMatch stores n re-serialized in invariant culture plus
 * the raw unit phrases. Invoke parses them back and calls Convert, which resolves the phrases
 * again, so LookupUnit must accept the exact strings TryMatch saved.
 */
using System.Globalization;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>Deterministic unit conversion — No-LLM §4. <c>what is 5 meters in
/// feet</c>, <c>convert 10 kg to pounds</c>, and friends compute from a local
/// table; they must never fall through to derivation or a raw case line.</summary>
public sealed class UnitConversionBuiltin : IHostBuiltinTool
{
    public string Name => "unit_conversion";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        // Normalize superscript² so "5 m²" tokenizes as "m2", and split glued
        // number+unit tokens ("5m") so the value isn't swallowed into the unit key.
        var tokens = SplitGluedUnits(BuiltinPromptNormalize.Tokenize(prompt.Replace("²", "2", StringComparison.Ordinal)));
        if (tokens.Count < 4)
            return false;
        // convert <n> <from> to <to>
        if (tokens[0] == "convert" && tokens.Count >= 5)
        {
            // The value must sit right after "convert". For "convert 10 kg to pounds", toAt is 3,
            // from is "kg" and to is "pounds", which LookupUnit singularizes to "pound".
            if (!double.TryParse(tokens[1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return false;
            // The first "to" splits the two phrases. A toAt of 2 or less leaves no from-unit
            // words, and "to" as the last token leaves no target unit.
            int toAt = tokens.IndexOf("to");
            if (toAt <= 2 || toAt + 1 >= tokens.Count)
                return false;
            var fromPhrase = string.Join(' ', tokens.Skip(2).Take(toAt - 2));
            var toPhrase = string.Join(' ', tokens.Skip(toAt + 1));
            if (LookupUnit(fromPhrase) is null || LookupUnit(toPhrase) is null)
                return false;
            // Parsing and re-printing in invariant culture normalizes the value, so "1e3" is
            // stored as "1000" and Invoke can parse it back the same way.
            match.Set("n", double.Parse(tokens[1],
                NumberStyles.Float, CultureInfo.InvariantCulture).ToString(
                CultureInfo.InvariantCulture));
            match.Set("from", fromPhrase);
            match.Set("to", toPhrase);
            return true;
        }

        // what is <n> <from> in <to>  /  whats <n> <from> in <to>
        if ((tokens[0] == "what" && tokens.Count > 2 && tokens[1] == "is") || tokens[0] == "whats")
        {
            // "whats" moves the value one slot left. For "what is 5 meters in feet", valIdx is 2
            // and inAt is 4, giving from "meters" and to "feet".
            int valIdx = tokens[0] == "whats" ? 1 : 2;
            if (!double.TryParse(tokens[valIdx],
                NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return false;
            int inAt = tokens.IndexOf("in", valIdx + 1);
            if (inAt <= valIdx || inAt + 1 >= tokens.Count)
                return false;
            var fromPhrase = string.Join(' ', tokens.Skip(valIdx + 1).Take(inAt - valIdx - 1));
            var toPhrase = string.Join(' ', tokens.Skip(inAt + 1));
            if (LookupUnit(fromPhrase) is null || LookupUnit(toPhrase) is null)
                return false;
            match.Set("n", double.Parse(tokens[valIdx],
                NumberStyles.Float, CultureInfo.InvariantCulture).ToString(
                CultureInfo.InvariantCulture));
            match.Set("from", fromPhrase);
            match.Set("to", toPhrase);
            return true;
        }

        // how many <to> are in <n> <from>
        if (tokens.Count >= 6 && tokens[0] == "how" && tokens[1] == "many")
        {
            // For "how many feet are in 3 meters", inAt is 4 and the to phrase is "feet" once
            // "are" is dropped. tokens[5] is the value 3, and the rest, "meters", is the from
            // unit. The check inAt + 2 < Count guarantees at least one from-unit token after the
            // value.
            int inAt = tokens.IndexOf("in", 2);
            if (inAt > 2 && inAt + 2 < tokens.Count)
            {
                var toPhrase = string.Join(' ', tokens.Skip(2).Take(inAt - 2)
                    .Where(t => t is not ("are" or "is" or "there")));
                if (double.TryParse(tokens[inAt + 1],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    && toPhrase.Length > 0)
                {
                    var fromPhrase = string.Join(' ', tokens.Skip(inAt + 2));
                    if (LookupUnit(fromPhrase) is not null && LookupUnit(toPhrase) is not null)
                    {
                        match.Set("n", double.Parse(tokens[inAt + 1],
                            NumberStyles.Float, CultureInfo.InvariantCulture).ToString(
                            CultureInfo.InvariantCulture));
                        match.Set("from", fromPhrase);
                        match.Set("to", toPhrase);
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public string Invoke(BuiltinMatch match)
    {
        // n was written in invariant culture by TryMatch, so this parse matches. Units are echoed
        // by their canonical names, so "5 meters in feet" reports meter and foot, with the numbers
        // shaped by FormatNumber.
        double n = double.Parse(match.Get("n"), CultureInfo.InvariantCulture);
        string from = match.Get("from");
        string to = match.Get("to");
        if (Convert(n, from, to) is not { } result)
            return $"I don't know how to convert {from} to {to}.";
        string pretty = Brabevex.Engine.Reason.Builtins.BuiltinNumberParse.FormatNumber(result.Value);
        return $"{Brabevex.Engine.Reason.Builtins.BuiltinNumberParse.FormatNumber(n)} {result.FromUnit} = {pretty} {result.ToUnit}.";
    }

    private static (double Value, string FromUnit, string ToUnit)? Convert(
        double n, string from, string to)
    {
        // Both phrases are resolved again here. If either fails, or the kinds differ (meters to
        // kilograms, say), the result is null, which Invoke turns into the "don't know" reply.
        if (LookupUnit(from) is not (var fromCanon, var fromKind, var fromToBase)
            || LookupUnit(to) is not (var toCanon, var toKind, var toFromBase))
            return null;
        if (fromKind != toKind)
            return null;
        // Temperature scales have offsets, so the table factor (0 for them) is unused. For
        // example, 100 celsius becomes 373.15 kelvin, then (373.15 − 273.15) × 9/5 + 32 = 212
        // fahrenheit.
        if (fromKind == UnitKind.Temperature)
        {
            // Via kelvin, the shared base for K/C/F.
            double? k = fromCanon switch
            {
                "kelvin" => n,
                "celsius" => n + 273.15,
                "fahrenheit" => ((n - 32.0) * 5.0 / 9.0) + 273.15,
                _ => null,
            };
            if (k is null) return null;
            double? outT = toCanon switch
            {
                "kelvin" => k,
                "celsius" => k.Value - 273.15,
                "fahrenheit" => ((k.Value - 273.15) * 9.0 / 5.0) + 32.0,
                _ => null,
            };
            return outT is not null ? (outT.Value, fromCanon, toCanon) : null;
        }
        // Linear kinds go through the base unit: n times base units per from-unit, divided by base
        // units per to-unit. So 5 meters to feet is 5 × 1.0 / 0.3048 ≈ 16.404, and 10 kg to pounds
        // is 10 / 0.45359237 ≈ 22.046.
        return (n * fromToBase / toFromBase, fromCanon, toCanon);
    }

    /// <summary>Split trailing-letter-glued numeric literals: "5m"→["5","m"], "2.5kg"→["2.5","kg"]. Only
    /// when the value token is followed by a unit (so "cat5" etc stay intact).</summary>
    private static List<string> SplitGluedUnits(List<string> tokens)
    {
        var outTokens = new List<string>(tokens.Count + 1);
        foreach (var tok in tokens)
        {
            // Measures the leading run of digits and dots. A token is split only when that run is
            // nonempty, shorter than the token, parses as a number, and is followed by a known
            // unit. So "2.5kg" becomes "2.5" and "kg", while "1.2.3m" and a bare "5" stay whole.
            int digitEnd = 0;
            while (digitEnd < tok.Length && (char.IsDigit(tok[digitEnd]) || tok[digitEnd] == '.')) digitEnd++;
            if (digitEnd > 0 && digitEnd < tok.Length
                && double.TryParse(tok.Substring(0, digitEnd), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out _)
                && LookupUnit(tok.Substring(digitEnd)) is not null)
            {
                outTokens.Add(tok.Substring(0, digitEnd));
                outTokens.Add(tok.Substring(digitEnd));
            }
            else outTokens.Add(tok);
        }
        return outTokens;
    }

    /// <summary>
    /// Convert only pairs units of the same kind. Temperature is the one kind converted by formula
    /// rather than by factor.
    /// </summary>
    private enum UnitKind
    {
        Length,
        Mass,
        Volume,
        Temperature,
        Duration,
        Speed,
        Area,
        DataSize,
    }

    /// <summary>Canonical unit name and kind. Additional tables are data gaps,
    /// not free invention.</summary>
    private static (string Canon, UnitKind Kind, double FactorToBase)? LookupUnit(string raw)
    {
        // Filler words are removed before normalization, so "degrees c" resolves to celsius.
        // FactorToBase is how many base units one of this unit equals: meters, kilograms, liters,
        // seconds, m/s, square meters or bytes. Temperature rows carry 0 because Convert never
        // multiplies by it.
        string v = NormalizeUnitKey(StripUnitFiller(raw));
        // Keys are matched after normalization, so plural forms such as "meters" and "pounds"
        // arrive singular. Data sizes use powers of 1000, so "gb" is 1,000,000,000 bytes. Speeds
        // and areas also accept multi-word spellings such as "miles per hour".
        return v switch
        {
            "meter" or "metre" or "m" => ("meter", UnitKind.Length, 1.0),
            "kilometer" or "kilometre" or "km" => ("kilometer", UnitKind.Length, 1000.0),
            "cm" or "centimeter" or "centimetre" => ("centimeter", UnitKind.Length, 0.01),
            "inche" or "inches" or "in" or "inch" => ("inch", UnitKind.Length, 0.0254),
            "ft" or "foot" or "feet" => ("foot", UnitKind.Length, 0.3048),
            "mi" or "mile" => ("mile", UnitKind.Length, 1609.344),
            "kg" or "kilogram" => ("kilogram", UnitKind.Mass, 1.0),
            "gram" or "g" => ("gram", UnitKind.Mass, 0.001),
            "pound" or "lb" or "lbs" => ("pound", UnitKind.Mass, 0.45359237),
            "liter" or "litre" or "l" => ("liter", UnitKind.Volume, 1.0),
            "gal" or "gallon" => ("gallon", UnitKind.Volume, 3.785411784),
            // "centigrade" is a common OOD phrasing for degrees Celsius — without it
            // "convert 30 centigrade to fahrenheit" falls through to derivation and
            // asserts the OOD fact rather than computing from the unit table.
            "centigrade" or "celsius" or "c" => ("celsius", UnitKind.Temperature, 0),
            "fahrenheit" or "f" => ("fahrenheit", UnitKind.Temperature, 0),
            "kelvin" or "k" => ("kelvin", UnitKind.Temperature, 0),
            // Time. Base unit: second.
            "sec" or "second" or "s" => ("second", UnitKind.Duration, 1.0),
            "min" or "minute" => ("minute", UnitKind.Duration, 60.0),
            "hr" or "hour" or "h" => ("hour", UnitKind.Duration, 3600.0),
            "day" or "d" => ("day", UnitKind.Duration, 86400.0),
            // Speed. Base unit: m/s.
            "mi/hr" or "mile/hour" or "miles/hour" or "mi/h" or "mph"
                or "mile per hour" or "miles per hour"
                => ("mph", UnitKind.Speed, 0.44704),
            "km/h" or "kph" or "kmh" or "kilometer/hour" or "kilometre/hour"
                or "kilometer per hour" or "kilometre per hour"
                or "kilometers per hour" or "kilometres per hour"
                or "kilometers/hour" or "kilometres/hour"
                => ("km/h", UnitKind.Speed, 1000.0 / 3600.0),
            "mps" or "m/s" or "meters/second" or "metres/second"
                or "meter per second" or "metre per second"
                or "meters per second" or "metres per second"
                or "meter/second" or "metre/second"
                => ("m/s", UnitKind.Speed, 1.0),
            // Area. Base unit: square meter.
            "m2" or "sq m" or "sq meter" or "sq metre" or "m^2" or "sqm"
                or "square meter" or "square metre"
                => ("m2", UnitKind.Area, 1.0),
            "sq ft" or "ft^2" or "sqft" or "ft2" or "sq foot" or "sq feet"
                or "square foot" or "square feet"
                => ("ft2", UnitKind.Area, 0.09290304),
            "acre" => ("acre", UnitKind.Area, 4046.8564224),
            "ha" or "hectare" => ("hectare", UnitKind.Area, 10000.0),
            // Data size. Base unit: byte.
            "byte" or "b" => ("B", UnitKind.DataSize, 1.0),
            "kb" or "kilobyte" => ("KB", UnitKind.DataSize, 1000.0),
            "mb" or "megabyte" => ("MB", UnitKind.DataSize, 1_000_000.0),
            "gb" or "gigabyte" => ("GB", UnitKind.DataSize, 1_000_000_000.0),
            _ => null,
        };
    }

    /// <summary>Strip degree/of filler from phrases like "degrees celsius" or "degrees c".</summary>
    private static string StripUnitFiller(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        // Words are compared lowercased with trailing periods and commas removed, so "Degrees,
        // celsius" becomes "celsius". If every word is filler the raw phrase is kept, which is why
        // a bare "in" still resolves to inch.
        var parts = raw.Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.ToLowerInvariant().TrimEnd('.', ',') is not ("degree" or "degrees" or "of" or "in"))
            .ToArray();
        return parts.Length > 0 ? string.Join(' ', parts) : raw;
    }

    private static string NormalizeUnitKey(string raw)
    {
        // Lowercasing and turning "²" and "^2" into "2" let "M²" and "m^2" both become "m2".
        // Spaces around a slash are then collapsed, so "km / h" matches "km/h".
        string v = raw.ToLowerInvariant().Trim().Replace("²", "2", StringComparison.Ordinal)
            .Replace("^2", "2", StringComparison.Ordinal);
        if (v.Contains('/'))
            v = v.Replace(" / ", "/").Replace(" /", "/").Replace("/ ", "/");
        // A single trailing s is dropped to singularize, as in "meters" to "meter" or "hours" to
        // "hour". It is kept where dropping it would break a key: "s" itself, "celsius", "mps",
        // anything ending in "inches", and any slash form such as "m/s".
        if (v.EndsWith('s') && v != "s" && v != "celsius" && v != "mps" && v != "m/s"
            && !v.EndsWith("inches") && !v.Contains('/'))
            v = v[..^1];
        return v;
    }
}
