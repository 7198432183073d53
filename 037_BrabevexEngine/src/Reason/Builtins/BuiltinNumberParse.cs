/*
 * Reads number tokens, as digits or English words, into longs for the builtins. TryParseToken
 * handles a single token. TryParseCompound uses it to read a short leading phrase such as "three
 * hundred and forty two" or "twenty one", and reports how many tokens it used so the caller can
 * carry on after them. FormatNumber passes a double to NumberRender.Humanize for display.
 */
namespace Brabevex.Engine.Reason.Builtins;

internal static class BuiltinNumberParse
{
    public static bool TryParseToken(string token, out long value)
    {
        if (long.TryParse(token, out value))
        {
            return true;
        }

        // Words are matched after lowercasing, and "a" and "an" count as one. long.MinValue marks
        // no match, so a failed token leaves value at long.MinValue and returns false.
        value = token.ToLowerInvariant() switch
        {
            "zero" => 0,
            "one" or "a" or "an" => 1,
            "two" => 2,
            "three" => 3,
            "four" => 4,
            "five" => 5,
            "six" => 6,
            "seven" => 7,
            "eight" => 8,
            "nine" => 9,
            "ten" => 10,
            "eleven" => 11,
            "twelve" => 12,
            "thirteen" => 13,
            "fourteen" => 14,
            "fifteen" => 15,
            "sixteen" => 16,
            "seventeen" => 17,
            "eighteen" => 18,
            "nineteen" => 19,
            "twenty" => 20,
            "thirty" => 30,
            "forty" => 40,
            "fifty" => 50,
            "sixty" => 60,
            "seventy" => 70,
            "eighty" => 80,
            "ninety" => 90,
            "hundred" => 100,
            "thousand" => 1000,
            _ => long.MinValue
        };
        return value != long.MinValue;
    }

    public static bool TryParseCompound(IReadOnlyList<string> tokens, out long value, out int consumed)
    {
        value = 0;
        consumed = 0;
        if (tokens.Count == 0 || !TryParseToken(tokens[0], out var head))
        {
            return false;
        }

        if (tokens.Count < 2)
        {
            value = head;
            consumed = 1;
            return true;
        }

        // Only "hundred" acts as a multiplier here, so "two thousand" reads as 2 with one token
        // consumed. The head can be any parsed value, so "12 hundred" gives 1200.
        if (TryParseToken(tokens[1], out var magnitude) && magnitude == 100)
        {
            var result = head * 100;
            var remainder = 0L;
            consumed = 2;
            var j = 2;
            // An optional literal "and" is skipped but only counted when a number follows it, so
            // "two hundred and" gives 200 with 2 tokens consumed.
            if (j < tokens.Count && tokens[j] == "and")
            {
                j++;
            }

            if (j < tokens.Count && TryParseToken(tokens[j], out var next))
            {
                // Example: "three hundred and forty two" gives 300, skips "and", then takes 40
                // with unit 2 for 342, consuming 5 tokens. A following value outside 1–19 and the
                // round tens, such as 0 or 25, is left unconsumed.
                if (next >= 20 && next < 100 && next % 10 == 0 && j + 1 < tokens.Count
                    && TryParseToken(tokens[j + 1], out var unit) && unit > 0 && unit < 10)
                {
                    remainder = next + unit;
                    consumed = j + 2;
                }
                else if (next > 0 && next < 20)
                {
                    remainder = next;
                    consumed = j + 1;
                }
                else if (next >= 20 && next < 100 && next % 10 == 0)
                {
                    remainder = next;
                    consumed = j + 1;
                }
            }

            value = result + remainder;
            return true;
        }

        // No "hundred" magnitude. Compound composition, conservative: only
        // joins when the head parses as a bare tens-name (20, 30, …, 90)
        // AND the second token parses as a unit (1–9). "Twenty-one",
        // "forty-two", etc. Everything else (lone unit, lone ten, lone
        // zero) falls through to legacy single-token behaviour at the
        // caller.
        if (head >= 20 && head < 100 && head % 10 == 0 && magnitude > 0 && magnitude < 10)
        {
            value = head + magnitude;
            consumed = 2;
            return true;
        }

        value = head;
        consumed = 1;
        return true;
    }

    internal static string FormatNumber(double n)
    {
        return Reason.NumberRender.Humanize(n, 2);
    }
}
