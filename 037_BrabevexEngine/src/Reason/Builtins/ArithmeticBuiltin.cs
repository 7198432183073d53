/*
 * Turns a free-text prompt into an arithmetic answer in two phases. TryMatch tokenizes the prompt
 * and skips a leading opener word and any filler. It then tries its recognizers in a fixed order
 * and stops at the first that succeeds, so earlier shapes win over later ones. Word-problem and
 * list recognizers compute the final number while matching and store it as op "expr". Command,
 * percent and unary recognizers store an op with its operands for Invoke to compute. The "op",
 * "left", "right" and "message" entries pass between the phases as invariant-culture strings, so
 * both sides must agree on these keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>Deterministic arithmetic, list stats, expression parser, unary math, rate × time, and narrative word-problem evaluation.</summary>
public sealed class ArithmeticBuiltin : IHostBuiltinTool
{
    public string Name => "arithmetic";

    /// <summary>
    /// Only StripOpener uses this list, on the raw prompt. It includes "is", "the" and "of" so they
    /// can be peeled off in any order, e.g. "what is the 2+3" becomes "2+3". The token path uses
    /// the narrower MatchesOpener plus its own filler loop instead.
    /// </summary>
    private static readonly string[] OpenerWords = { "what", "whats", "calculate", "compute", "solve", "is", "the", "of" };

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        // Assigned first so the out parameter is valid on every early false return.
        match = new BuiltinMatch();
        var tokens = BuiltinPromptNormalize.Tokenize(prompt);
        if (tokens.Count == 0)
            return false;

        // At most one opener word is skipped, followed by any run of "is"/"the"/"of". For example,
        // "what is the sum of 1 and 2" leaves i on "sum".
        var i = 0;
        if (MatchesOpener(tokens[i]))
            i++;
        while (i < tokens.Count && (tokens[i] == "is" || tokens[i] == "the" || tokens[i] == "of"))
            i++;

        // A prompt made only of opener and filler words has nothing left to compute.
        if (i >= tokens.Count)
            return false;

        // The order matters: the first recognizer returning true decides the match. The
        // rate/distance check and the narrative subroutines scan the whole token list, not just
        // from i. TryExpression receives the raw prompt rather than the tokens.
        return TrySequentialWordProblem(tokens, i, match)
               || TryRateTimeDistance(tokens, match)
               || TryNarrativeWordProblem(tokens, i, match)
               || TryListStats(tokens, i, match)
               || TryPercentAdjust(tokens, i, match)
               || TryPercent(tokens, i, match)
               || TryUnaryMath(tokens, i, match)
               || TrySqrt(tokens, i, match)
               || TryCommand(tokens, i, match)
               || TryExpression(prompt, match);
    }

    /// <summary>
    /// Expects a match filled by TryMatch. The "domain" op carries only a message, so it is handled
    /// before "left" is parsed.
    /// </summary>
    public string Invoke(BuiltinMatch match)
    {
        var op = match.Get("op");
        if (op == "domain")
            return match.Get("message", "I can't compute that.");

        // Parsed with the invariant culture, which mirrors how every recognizer wrote the value.
        // This keeps decimal points round-tripping whatever the current culture is.
        var left = double.Parse(match.Get("left"), CultureInfo.InvariantCulture);
        if (op == "expr")
            return $"{BuiltinNumberParse.FormatNumber(left)}.";

        if (op == "sqrt")
        {
            // Math.Sqrt would return NaN here, so negative inputs get a readable message instead.
            if (left < 0)
                return "Square root of a negative number is undefined.";
            return $"{BuiltinNumberParse.FormatNumber(Math.Sqrt(left))}.";
        }

        if (op is "floor" or "ceil" or "round" or "abs")
        {
            var unary = op switch
            {
                "floor" => Math.Floor(left),
                "ceil" => Math.Ceiling(left),
                "round" => Math.Round(left, MidpointRounding.AwayFromZero),
                "abs" => Math.Abs(left),
                _ => left
            };
            return $"{BuiltinNumberParse.FormatNumber(unary)}.";
        }

        // Only binary ops reach this point. Unary ops and "expr" returned earlier, because their
        // recognizers never set "right".
        var right = double.Parse(match.Get("right"), CultureInfo.InvariantCulture);
        // Computed up front because three ops share it. With left 200 and right 15 it is 30, so
        // percent_increase gives 230 and percent_off gives 170. For "percent", left is the
        // percentage and right the base: 15 percent of 200 is 15*200/100 = 30.
        var percentOff = left * right / 100;
        // A null marks an undefined result. C# % keeps the dividend's sign, so -7 mod 3 is -1.
        double? value = op switch
        {
            "plus" => left + right,
            "minus" => left - right,
            "times" => left * right,
            "over" => right != 0 ? left / right : null,
            "percent" => percentOff,
            "percent_increase" => left + percentOff,
            "percent_off" => left - percentOff,
            "mod" => right != 0 ? left % right : null,
            "power" => SafePow(left, right),
            _ => null
        };

        // A null alone does not say why the result is undefined, so op and right are checked again
        // to pick the message.
        if (value == null && op == "over" && right == 0)
            return "Division by zero is undefined.";
        if (value == null && op == "mod" && right == 0)
            return "Modulo by zero is undefined.";
        if (value == null && op == "power")
            return "That power is undefined.";
        if (value == null)
            return "I can't compute that.";

        return $"{BuiltinNumberParse.FormatNumber(value.Value)}.";
    }

    /// <summary>
    /// Math.Pow returns NaN for cases such as (-8)^0.5, and infinity for overflow such as 10^400 or
    /// for 0^-1. Both become null so Invoke reports the power as undefined.
    /// </summary>
    private static double? SafePow(double a, double b)
    {
        var result = Math.Pow(a, b);
        if (double.IsNaN(result) || double.IsInfinity(result))
            return null;
        return result;
    }

    /// <summary>
    /// Narrower than OpenerWords. TryMatch skips "is", "the" and "of" in its own loop after this
    /// single optional word.
    /// </summary>
    private static bool MatchesOpener(string first)
        => first is "what" or "whats" or "calculate" or "compute" or "solve";

    // "if you start with 10 and add 5 and multiply by 2" → expr (one-pass sequential ops).
    private static bool TrySequentialWordProblem(List<string> t, int start, BuiltinMatch match)
    {
        // GetRange makes a separate list, so trimming the ask tail here does not change the shared
        // token list the other recognizers see.
        var words = t.GetRange(start, t.Count - start);
        TrimTrailingAsk(words);
        // Five words is the shortest a starting clause plus operators can be. Anything shorter
        // cannot pass the later two-operation rule anyway.
        if (words.Count < 5)
            return false;

        var i = 0;
        if (i < words.Count && words[i] == "if")
            i++;
        if (i < words.Count && words[i] == "you")
            i++;

        // Bare `take N` skips the starting-count clause.
        var total = 0.0;
        // Accepts "start/begin/beginning with N" or a bare "take N". Any other opening rejects the
        // prompt, which keeps this recognizer from capturing ordinary questions.
        if (i < words.Count && words[i] is "start" or "begin" or "beginning")
        {
            i++;
            if (i >= words.Count || words[i] != "with")
                return false;
            i++;
        }
        else if (i < words.Count && words[i] == "take")
        {
            i++;
        }
        else
        {
            return false;
        }

        if (i >= words.Count)
            return false;
        // TryParseCompound reports the value and how many tokens it used. A length below one means
        // nothing was consumed.
        if (!BuiltinNumberParse.TryParseCompound(words.GetRange(i, words.Count - i), out var startN, out var startLen))
            return false;
        if (startLen < 1)
            return false;
        total = startN;
        i += startLen;

        var opCount = 0;
        // An "and" before an operator is optional. A trailing "and" ends the loop with i at the
        // end, so it is tolerated.
        while (i < words.Count)
        {
            if (words[i] == "and")
            {
                i++;
                if (i >= words.Count)
                    break;
            }

            // Any word that is not a known operator rejects the whole prompt, so only pure
            // operation chains match here.
            if (!TryReadSequentialOp(words, ref i, out var op))
                return false;

            if (i >= words.Count)
                return false;
            if (!BuiltinNumberParse.TryParseCompound(words.GetRange(i, words.Count - i), out var nextRaw, out var nextLen))
                return false;
            if (nextLen < 1)
                return false;
            var nextN = (double)nextRaw;
            i += nextLen;

            // Applied strictly left to right with no precedence. "start with 10 and add 5 and
            // multiply by 2" gives (10+5)*2 = 30. Dividing by zero yields null, and this
            // recognizer then declines the prompt.
            double? next = op switch
            {
                "plus" => total + nextN,
                "minus" => total - nextN,
                "times" => total * nextN,
                "over" when nextN != 0 => total / nextN,
                _ => null
            };
            if (next == null)
                return false;

            total = next.Value;
            opCount++;
        }

        // A single operation is left to later recognizers such as TryCommand. Leftover tokens also
        // reject the match.
        if (opCount < 2 || i != words.Count)
            return false;

        match.Set("op", "expr");
        match.Set("left", total.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Cuts the list from the first asking word to the end. "how" followed by "many" or "much" is
    /// not a cut point, so such prompts keep those words and then fail the operator loop. For
    /// example, "start with 10 add 5 multiply by 2 what is the result" loses everything from
    /// "what".
    /// </summary>
    private static void TrimTrailingAsk(List<string> words)
    {
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            if (w is "what" or "whats" or "how" or "result" or "answer" &&
                !(words[i] == "how" && i + 1 < words.Count &&
                  words[i + 1] is "many" or "much"))
            {
                words.RemoveRange(i, words.Count - i);
                return;
            }
        }
    }

    // Story problems: noise clauses + final ask with 2–3 numbers.
    private static bool TryNarrativeWordProblem(List<string> t, int start, BuiltinMatch match)
    {
        // start is used only as a guard. The narrative subroutines below scan the full token list,
        // opener words included.
        if (start >= t.Count)
            return false;

        var words = t;
        // The first pattern that fits wins, so an "each" phrasing is read as a product before any
        // per-unit, capacity, remainder or sum reading is tried.
        return TryNarrativeEachProduct(words, match)
               || TryNarrativePerProduct(words, match)
               || TryNarrativeCapacityProduct(words, match)
               || TryNarrativeRemainder(words, match)
               || TryNarrativeMoreSum(words, match);
    }

    // "pays 15 dollars per adult for 3 adults how much does it cost?" → 15*3
    private static bool TryNarrativePerProduct(List<string> words, BuiltinMatch match)
    {
        // The first "per" must have at least one token before it, so a unit price can precede it.
        var perIndex = words.FindIndex(w => w == "per");
        if (perIndex < 1)
            return false;

        // Takes the number closest before "per" whose tokens end before it. In "pays 15 dollars
        // per adult for 3 adults", that is 15.
        if (!TryLastNumberBefore(words, perIndex, out var unitCost))
            return false;

        var qtyIndex = perIndex + 1;
        // Advances at most a few words past "per", stopping early at "how", "if" or "there". The
        // collection below still runs to the end of the list, so the quantity is the first number
        // at or after wherever this stops.
        while (qtyIndex < words.Count && !IsNumberToken(words[qtyIndex]))
        {
            var skip = words[qtyIndex];
            if (skip is "how" or "if" or "there")
                break;
            qtyIndex++;
            if (qtyIndex > perIndex + 3)
                break;
        }

        if (!TryCollectNumbers(words, qtyIndex, words.Count, out var qtyNums) || qtyNums.Count == 0)
            return false;

        // Only the first number after "per" is used. In the example above the result is 15*3 = 45.
        var quantity = qtyNums[0];
        var total = unitCost * quantity;
        if (double.IsNaN(total) || double.IsInfinity(total))
            return false;

        match.Set("op", "expr");
        match.Set("left", total.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    // "contains 3 crates that have 6 bottles" → 3*6
    private static bool TryNarrativeCapacityProduct(List<string> words, BuiltinMatch match)
    {
        // The first number following a holding cue is the container count. Its out index is the
        // number's position, not the cue's, so the second search starts after that number.
        if (!TryFindNumberAfterCue(words, 0, words.Count,
                new[] { "holds", "hold", "contains", "contain", "carries", "carry", "shelves", "shelf" },
                out var containers, out var cueAt))
            return false;

        // The per-container count is the first number after a later "in/are/have/has". "contains 3
        // crates that have 6 bottles" gives 3*6 = 18.
        if (!TryFindNumberAfterCue(words, cueAt + 1, words.Count,
                new[] { "in", "are", "have", "has" }, out var each, out var eachAt))
            return false;

        if (eachAt <= cueAt)
            return false;

        var total = containers * each;
        if (double.IsNaN(total) || double.IsInfinity(total))
            return false;

        match.Set("op", "expr");
        match.Set("left", total.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Walks backward from just before end, trying a number at each position. Only a parse whose
    /// consumed tokens finish at or before end is accepted, so the latest-starting such number
    /// wins.
    /// </summary>
    private static bool TryLastNumberBefore(List<string> words, int end, out double value)
    {
        value = 0;
        for (var i = end - 1; i >= 0; i--)
        {
            if (!BuiltinNumberParse.TryParseCompound(words.GetRange(i, words.Count - i), out var n, out var len))
                continue;
            if (len < 1 || i + len > end)
                continue;
            value = n;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True for a single token that is either a number word known to BuiltinNumberParse or a
    /// numeric literal.
    /// </summary>
    private static bool IsNumberToken(string token)
        => BuiltinNumberParse.TryParseToken(token, out _) ||
           double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    // "3 bags of 4 apples each" → 3*4
    private static bool TryNarrativeEachProduct(List<string> words, BuiltinMatch match)
    {
        // Uses the first "each"/"apiece". Numbers are collected from the list start up to and
        // including that word, or up to the ask tail if it comes first.
        var eachIndex = words.FindIndex(w => w is "each" or "apiece");
        if (eachIndex < 0)
            return false;

        var stop = IndexOfAskTail(words);
        var end = stop >= 0 ? Math.Min(stop, eachIndex + 1) : eachIndex + 1;
        var nums = new List<double>();
        if (!TryCollectNumbers(words, 0, end, out nums) || nums.Count < 2)
            return false;

        // Only the last two numbers are multiplied, so extra earlier numbers are ignored. "3 bags
        // of 4 apples each" gives 12.
        var total = nums[^2] * nums[^1];
        if (double.IsNaN(total) || double.IsInfinity(total))
            return false;

        match.Set("op", "expr");
        match.Set("left", total.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    // "has 20 apples, eats 5, how many are left" → 20-5
    private static bool TryNarrativeRemainder(List<string> words, BuiltinMatch match)
    {
        // A remainder reading needs a cue such as "left" or "remaining", or "still" followed by a
        // form of "have", anywhere in the prompt.
        var hasRemainder = false;
        for (var i = 0; i < words.Count; i++)
        {
            if (words[i] is "left" or "remaining" or "remain" or "remains")
            {
                hasRemainder = true;
                break;
            }

            if (words[i] == "still" && i + 1 < words.Count && words[i + 1] is "has" or "have" or "had")
            {
                hasRemainder = true;
                break;
            }
        }

        if (!hasRemainder)
            return false;

        var stop = IndexOfAskTail(words);
        var end = stop >= 0 ? stop : words.Count;

        // The starting amount is the number after a possession verb. If none exists, it falls back
        // to the first number before the ask tail.
        if (!TryFindNumberAfterCue(words, 0, end,
                new[] { "has", "have", "had", "contains", "holds", "starts", "started" },
                out var initial, out var initialAt)
            && !TryFirstNumber(words, 0, end, out initial, out initialAt))
            return false;

        // The removed amount must come after the starting number. "has 20 apples, eats 5, how many
        // are left" gives 20-5 = 15. The difference is not checked for sign, so a result can be
        // negative.
        if (!TryFindNumberAfterCue(words, initialAt + 1, end,
                new[] { "sells", "sold", "gives", "gave", "loses", "lost", "removes", "removed",
                    "eats", "ate", "uses", "used", "spends", "spent", "throws", "threw", "takes",
                    "took", "drops", "dropped", "donates", "donated", "breaks", "broke" },
                out var removed, out var removedAt))
            return false;

        var left = initial - removed;
        match.Set("op", "expr");
        match.Set("left", left.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    // "has 36 gets 37 more how many in total" → 36+37
    private static bool TryNarrativeMoreSum(List<string> words, BuiltinMatch match)
    {
        // Numbers are searched only before the ask tail. The "total" cue below is still searched
        // across the whole prompt, including the tail.
        var stop = IndexOfAskTail(words);
        var end = stop >= 0 ? stop : words.Count;

        if (!TryFindNumberAfterCue(words, 0, end,
                new[] { "has", "have", "had", "contains", "holds", "starts", "started" },
                out var initial, out var initialAt)
            && !TryFirstNumber(words, 0, end, out initial, out initialAt))
            return false;

        // The added amount must follow the starting number and come after an acquiring verb.
        if (!TryFindNumberAfterCue(words, initialAt + 1, end,
                new[] { "gets", "got", "buys", "bought", "finds", "found", "receives", "received",
                    "adds", "added", "gains", "gained", "collects", "collected" },
                out var added, out var addedAt))
            return false;

        var hasMore = false;
        // Looks for "more"-style words in the window from the added number through the next three
        // tokens, e.g. "gets 37 more".
        for (var i = addedAt; i < Math.Min(words.Count, addedAt + 4); i++)
        {
            if (words[i] is "more" or "another" or "additional" or "extra")
            {
                hasMore = true;
                break;
            }
        }

        var hasTotal = false;
        for (var i = 0; i < words.Count; i++)
        {
            if (words[i] is "total" or "altogether" or "now" or "overall")
            {
                hasTotal = true;
                break;
            }

            if (words[i] == "in" && i + 1 < words.Count && words[i + 1] == "total")
            {
                hasTotal = true;
                break;
            }
        }

        // Without a "more" or a "total" cue, the two numbers are not read as a sum. "has 36 gets
        // 37 more how many in total" gives 73.
        if (!hasMore && !hasTotal)
            return false;

        var sum = initial + added;
        match.Set("op", "expr");
        match.Set("left", sum.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Unlike TrimTrailingAsk, a bare "how" is not a tail start here. "how many/much/far/long" is,
    /// and so are "what", "whats", "result" and "answer".
    /// </summary>
    private static int IndexOfAskTail(List<string> words)
    {
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            if (w is "what" or "whats" or "result" or "answer")
                return i;
            if (words[i] == "how" && i + 1 < words.Count && words[i + 1] is "many" or "much" or "far" or "long")
                return i;
        }

        return -1;
    }

    // Rate × time (±distance) from real-world command phrasing.
    private static bool TryRateTimeDistance(List<string> words, BuiltinMatch match)
    {
        // Recognizes a speed written as "60mph", "60 mph", "60 miles per hour" or "60 per hour".
        // Each occurrence counts as one finding. The duration is the first hour or minute amount
        // found after that speed.
        double? rate = null;
        double? hours = null;
        var findings = 0;

        for (var i = 0; i < words.Count; i++)
        {
            if (LooksLikeGluedSpeedToken(words[i], out var gluedRate))
            {
                findings++;
                rate = gluedRate;
                if (TryFindDurationHours(words, i + 1, out var h))
                    hours = h;
                continue;
            }

            // Only numeric literals count as a speed value here, not number words.
            if (!TryParseFloatToken(words[i], out var n))
                continue;

            var speedStart = i + 1;
            if (speedStart < words.Count && words[speedStart] is "mph" or "kph" or "kmh")
            {
                findings++;
                rate = n;
                if (TryFindDurationHours(words, speedStart + 1, out var h))
                    hours = h;
                continue;
            }

            if (speedStart + 2 < words.Count &&
                words[speedStart] is "miles" or "mile" or "kilometers" or "kilometres" or "km" or "meters" or "metres" or "m" &&
                words[speedStart + 1] == "per" &&
                words[speedStart + 2] is "hour" or "hours" or "hr" or "h")
            {
                findings++;
                rate = n;
                if (TryFindDurationHours(words, speedStart + 3, out var h))
                    hours = h;
                // Jumps past the unit words so "per" and "hour" are not re-examined as new speeds.
                i = speedStart + 2;
                continue;
            }

            if (speedStart + 1 < words.Count &&
                words[speedStart] == "per" &&
                words[speedStart + 1] is "hour" or "hours" or "hr" or "h")
            {
                findings++;
                rate = n;
                if (TryFindDurationHours(words, speedStart + 2, out var h))
                    hours = h;
                i = speedStart + 1;
            }
        }

        // More than one speed is ambiguous and is rejected, as is a missing duration. "60 mph for
        // 30 minutes" gives 60*0.5 = 30, with no unit attached.
        if (findings > 1 || rate is null || hours is null)
            return false;

        var distance = rate.Value * hours.Value;
        if (double.IsNaN(distance) || double.IsInfinity(distance))
            return false;

        match.Set("op", "expr");
        match.Set("left", distance.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Requires at least one character before the three-letter suffix. The token is lowercased, so
    /// "60MPH" also parses as 60.
    /// </summary>
    private static bool LooksLikeGluedSpeedToken(string token, out double rate)
    {
        rate = 0;
        if (token.Length < 4)
            return false;

        var lower = token.ToLowerInvariant();
        string? suffix = null;
        if (lower.EndsWith("mph", StringComparison.Ordinal))
            suffix = "mph";
        else if (lower.EndsWith("kph", StringComparison.Ordinal))
            suffix = "kph";
        else if (lower.EndsWith("kmh", StringComparison.Ordinal))
            suffix = "kmh";

        if (suffix is null)
            return false;

        var number = lower[..^suffix.Length];
        return TryParseFloatToken(number, out rate);
    }

    /// <summary>
    /// Scans from the given index to the end, allowing an optional "for" before the amount. Minutes
    /// are converted to hours: 90 minutes becomes 1.5. Only numeric literals are read, not number
    /// words.
    /// </summary>
    private static bool TryFindDurationHours(List<string> words, int from, out double hours)
    {
        hours = 0;
        for (var i = from; i < words.Count; i++)
        {
            var start = i;
            if (words[start] == "for")
            {
                start++;
                // A trailing "for" has nothing after it, so the scan just moves on and ends.
                if (start >= words.Count)
                    continue;
            }

            if (!TryParseFloatToken(words[start], out var n))
                continue;

            if (start + 1 < words.Count && words[start + 1] is "hour" or "hours" or "hr" or "h")
            {
                hours = n;
                return true;
            }

            if (start + 1 < words.Count && words[start + 1] is "minute" or "minutes" or "min")
            {
                hours = n / 60.0;
                return true;
            }
        }

        return false;
    }

    private static bool TryParseFloatToken(string token, out double value)
        => double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Reads numbers left to right within the range [from, to). A number only counts if all its
    /// tokens end by `to`. Other tokens are skipped one at a time. The result is true only if at
    /// least one number was found.
    /// </summary>
    private static bool TryCollectNumbers(List<string> words, int from, int to, out List<double> nums)
    {
        nums = new List<double>();
        var i = from;
        while (i < to && i < words.Count)
        {
            if (BuiltinNumberParse.TryParseCompound(words.GetRange(i, words.Count - i), out var n, out var len) &&
                len >= 1 && i + len <= to)
            {
                nums.Add(n);
                i += len;
                continue;
            }

            i++;
        }

        return nums.Count > 0;
    }

    /// <summary>
    /// Returns the first number that starts and ends inside the range, along with its index, so
    /// later cue searches can begin after it.
    /// </summary>
    private static bool TryFirstNumber(List<string> words, int from, int to, out double value, out int index)
    {
        value = 0;
        index = -1;
        for (var i = from; i < to && i < words.Count; i++)
        {
            if (BuiltinNumberParse.TryParseCompound(words.GetRange(i, words.Count - i), out var n, out var len) &&
                len >= 1 && i + len <= to)
            {
                value = n;
                index = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For each cue word in the range, it looks at the next five tokens, skipping filler such as
    /// "a", "the" and "away". The first non-filler token must start a number ending within `to`;
    /// otherwise the search moves on to the next cue. "gave away 5" yields 5, but "gave her 5"
    /// fails for that cue.
    /// </summary>
    private static bool TryFindNumberAfterCue(
        List<string> words,
        int from,
        int to,
        string[] cues,
        out double value,
        out int numberIndex)
    {
        value = 0;
        numberIndex = -1;
        var cueSet = new HashSet<string>(cues, StringComparer.Ordinal);
        for (var cue = from; cue < to && cue < words.Count; cue++)
        {
            if (!cueSet.Contains(words[cue]))
                continue;

            for (var j = cue + 1; j < Math.Min(to, cue + 6) && j < words.Count; j++)
            {
                if (words[j] is "a" or "an" or "of" or "by" or "the" or "some" or "from" or "away" or "with")
                    continue;

                if (!BuiltinNumberParse.TryParseCompound(words.GetRange(j, words.Count - j), out var n, out var len) ||
                    len < 1 || j + len > to)
                {
                    break;
                }

                value = n;
                numberIndex = j;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Advances i past the operator words it accepts. "by" is optional after "multiply" and
    /// "divide" but required after "divided" and "multiplied". An unknown word leaves i unchanged
    /// and returns false.
    /// </summary>
    private static bool TryReadSequentialOp(List<string> words, ref int i, out string op)
    {
        op = "";
        if (i >= words.Count)
            return false;

        switch (words[i])
        {
            case "add":
            case "plus":
                op = "plus";
                i++;
                return true;
            case "subtract":
            case "minus":
                op = "minus";
                i++;
                return true;
            case "multiply":
            case "times":
                op = "times";
                i++;
                if (i < words.Count && words[i] == "by")
                    i++;
                return true;
            case "divide":
                op = "over";
                i++;
                if (i < words.Count && words[i] == "by")
                    i++;
                return true;
            case "divided":
                if (i + 1 < words.Count && words[i + 1] == "by")
                {
                    op = "over";
                    i += 2;
                    return true;
                }

                return false;
            case "multiplied":
                if (i + 1 < words.Count && words[i + 1] == "by")
                {
                    op = "times";
                    i += 2;
                    return true;
                }

                return false;
            default:
                return false;
        }
    }

    // List stats: sum/total, mean/average/avg, median with number lists.
    private static bool TryListStats(List<string> t, int start, BuiltinMatch match)
    {
        // The stat word must come first. Filler words may follow, and then the number list must
        // use up every remaining token and hold at least two values. "average of 2 4 and 9" gives
        // 5.
        var i = start;
        if (i >= t.Count)
            return false;

        string stat;
        if (t[i] is "sum" or "total")
        {
            stat = "sum";
            i++;
        }
        else if (t[i] is "average" or "mean" or "avg")
        {
            stat = "mean";
            i++;
        }
        else if (t[i] == "median")
        {
            stat = "median";
            i++;
        }
        else
            return false;

        while (i < t.Count && t[i] is "of" or "the" or "list" or "numbers" or "values" or "from")
            i++;

        if (!TryParseNumberList(t, i, out var values) || values.Count < 2)
            return false;

        double result = stat switch
        {
            "sum" => SumList(values),
            "mean" => SumList(values) / values.Count,
            "median" => MedianList(values),
            _ => double.NaN
        };

        if (double.IsNaN(result) || double.IsInfinity(result))
            return false;

        match.Set("op", "expr");
        match.Set("left", result.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Each step accepts an optional "and"/"or" separator followed by one number. Any other word,
    /// or a trailing separator, fails the whole list.
    /// </summary>
    private static bool TryParseNumberList(List<string> t, int start, out List<double> values)
    {
        values = new List<double>();
        var i = start;
        while (i < t.Count)
        {
            if (t[i] is "and" or "or")
            {
                i++;
                if (i >= t.Count)
                    return false;
            }

            if (!TryParseListNumber(t, ref i, out var value))
                return false;
            values.Add(value);
        }

        return values.Count > 0;
    }

    /// <summary>
    /// An optional "-" or "minus" negates the value. It tries a compound number parse first and
    /// then a single numeric literal, advancing i past whatever was consumed.
    /// </summary>
    private static bool TryParseListNumber(List<string> t, ref int i, out double value)
    {
        value = 0;
        if (i >= t.Count)
            return false;

        var sign = 1;
        if (t[i] is "-" or "minus")
        {
            sign = -1;
            i++;
            if (i >= t.Count)
                return false;
        }

        if (BuiltinNumberParse.TryParseCompound(t.GetRange(i, t.Count - i), out var n, out var len) && len >= 1)
        {
            value = sign * n;
            i += len;
            return true;
        }

        if (double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        {
            value = sign * f;
            i++;
            return true;
        }

        return false;
    }

    private static double SumList(List<double> values)
    {
        var sum = 0.0;
        for (var j = 0; j < values.Count; j++)
            sum += values[j];
        return sum;
    }

    /// <summary>
    /// Sorts a copy so the caller's list keeps its order. With 5 1 3 8, the sorted array is 1 3 5 8
    /// and the median is (3+5)/2 = 4. Callers supply at least two values.
    /// </summary>
    private static double MedianList(List<double> values)
    {
        var sorted = values.ToArray();
        Array.Sort(sorted);
        var n = sorted.Length;
        if ((n & 1) == 1)
            return sorted[n / 2];
        return (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    /// <summary>
    /// Maps a command word to its op, the separator word between the operands, and whether to swap
    /// them. The swap makes "subtract 3 from 10" compute 10-3 = 7. The start index is in range
    /// because TryMatch checks it.
    /// </summary>
    private static bool TryCommand(List<string> t, int start, BuiltinMatch match)
    {
        (string, string, bool)? found = t[start] switch
        {
            "add" or "plus" or "sum" => ("plus", "and", false),
            "subtract" => ("minus", "from", true),
            "multiply" => ("times", "by", false),
            "divide" => ("over", "by", false),
            _ => null
        };

        if (found is not { } map)
            return false;

        var n = start + 1;
        if (n < t.Count && t[n] == "of")
            n++;

        // The first separator after an optional "of" is used. At least one token is required on
        // each side of it.
        var mid = t.IndexOf(map.Item2, n);
        if (mid <= n || mid + 1 >= t.Count)
            return false;

        if (!BuiltinNumberParse.TryParseCompound(t.GetRange(n, mid - n), out var left, out _) ||
            !BuiltinNumberParse.TryParseCompound(t.GetRange(mid + 1, t.Count - mid - 1), out var right, out _))
            return false;

        if (map.Item3)
            (left, right) = (right, left);

        return Set(match, map.Item1, left, right);
    }

    /// <summary>
    /// Accepts floor, ceil/ceiling, round, abs or "absolute value", an optional "of", and then one
    /// signed argument. Invoke does the actual computation, e.g. "round 2.5" gives 3.
    /// </summary>
    private static bool TryUnaryMath(List<string> t, int start, BuiltinMatch match)
    {
        var i = start;
        if (i >= t.Count)
            return false;

        string op;
        if (t[i] == "floor")
        {
            op = "floor";
            i++;
        }
        else if (t[i] is "ceil" or "ceiling")
        {
            op = "ceil";
            i++;
        }
        else if (t[i] == "round")
        {
            op = "round";
            i++;
        }
        else if (t[i] == "abs")
        {
            op = "abs";
            i++;
        }
        else if (t[i] == "absolute")
        {
            op = "abs";
            i++;
            if (i < t.Count && t[i] == "value")
                i++;
        }
        else
        {
            return false;
        }

        if (i < t.Count && t[i] == "of")
            i++;

        if (!TryParseUnaryArg(t, i, out var value))
            return false;

        match.Set("op", op);
        match.Set("left", value.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Accepts "sqrt" or "square root" and an optional "of". Negative arguments are kept so Invoke
    /// can report them.
    /// </summary>
    private static bool TrySqrt(List<string> t, int start, BuiltinMatch match)
    {
        var i = start;
        if (i < t.Count && t[i] == "sqrt")
        {
            i++;
            if (i < t.Count && t[i] == "of")
                i++;
        }
        else if (i + 1 < t.Count && t[i] == "square" && t[i + 1] == "root")
        {
            i += 2;
            if (i < t.Count && t[i] == "of")
                i++;
        }
        else
        {
            return false;
        }

        if (!TryParseUnaryArg(t, i, out var value))
            return false;

        match.Set("op", "sqrt");
        match.Set("left", value.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// i is a local copy here, not a reference. The argument must use up every remaining token,
    /// either as one compound number or as a single numeric literal, so "round 2.5 apples" is
    /// rejected.
    /// </summary>
    private static bool TryParseUnaryArg(List<string> t, int i, out double value)
    {
        value = 0;
        if (i >= t.Count)
            return false;

        var sign = 1;
        if (t[i] is "-" or "minus")
        {
            sign = -1;
            i++;
            if (i >= t.Count)
                return false;
        }

        if (BuiltinNumberParse.TryParseCompound(t.GetRange(i, t.Count - i), out var n, out var len) && len >= 1 &&
            i + len == t.Count)
        {
            value = sign * n;
            return true;
        }

        if (t.Count - i == 1 && double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        {
            value = sign * f;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Receives the raw prompt rather than the tokens. A null result with a message becomes a
    /// "domain" match whose message Invoke returns as is. A null result without a message means the
    /// prompt is not an expression at all.
    /// </summary>
    private static bool TryExpression(string prompt, BuiltinMatch match)
    {
        var expr = StripOpener(prompt);
        var r = ArithmeticExpression.TryEvaluate(expr, out var domainMsg);
        if (r != null)
        {
            match.Set("op", "expr");
            match.Set("left", r.Value.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        if (domainMsg != null)
        {
            match.Set("op", "domain");
            match.Set("message", domainMsg);
            return true;
        }

        return false;
    }

    private static string StripOpener(string prompt)
    {
        // Removes surrounding whitespace and every trailing '?', '.' or '!'. Leading opener words
        // are then dropped case-insensitively, one at a time, so "What is 2 + 3?" becomes "2 + 3".
        // The loop stops once no space remains, which keeps a single-word remainder intact.
        var expr = prompt.Trim().TrimEnd('?', '.', '!').Trim();
        while (true)
        {
            var space = expr.IndexOf(' ');
            if (space <= 0 || !OpenerWords.Contains(expr[..space].ToLowerInvariant()))
                break;
            expr = expr[(space + 1)..].TrimStart();
        }

        return expr;
    }

    // "increase 200 by 15 percent", "decrease 800 by 15 percent", "discount 30% off 200"
    private static bool TryPercentAdjust(List<string> t, int start, BuiltinMatch match)
    {
        var i = start;
        if (i >= t.Count)
            return false;

        if (t[i] is "increase" or "raise" or "decrease" or "reduce" or "lower")
        {
            var increase = t[i] is "increase" or "raise";
            i++;
            if (!TryParseLeadingNumber(t, ref i, out var baseN) || i >= t.Count || t[i] != "by")
                return false;
            i++;
            if (!TryParseLeadingNumber(t, ref i, out var pct))
                return false;
            if (i < t.Count && t[i] is "percent" or "%")
                i++;
            if (i != t.Count)
                return false;
            return Set(match, increase ? "percent_increase" : "percent_off", baseN, pct);
        }

        if (t[i] == "discount")
        {
            i++;
            if (!TryParseLeadingNumber(t, ref i, out var pct))
                return false;
            if (i < t.Count && t[i] is "percent" or "%")
                i++;
            // "off of" is allowed as a two-word separator. Otherwise exactly one of "from", "off"
            // or "of" is consumed.
            if (i >= t.Count || t[i] is not ("from" or "off" or "of"))
                return false;
            if (t[i] == "off" && i + 1 < t.Count && t[i + 1] == "of")
                i += 2;
            else
                i++;
            if (!TryParseLeadingNumber(t, ref i, out var baseN) || i != t.Count)
                return false;
            return Set(match, "percent_off", baseN, pct);
        }

        // "30% off 200"
        var j = i;
        if (!TryParseLeadingNumber(t, ref j, out var pct2))
            return false;
        if (j < t.Count && t[j] is "percent" or "%")
            j++;
        if (j >= t.Count || t[j] != "off")
            return false;
        j++;
        if (j < t.Count && t[j] == "of")
            j++;
        if (!TryParseLeadingNumber(t, ref j, out var base2) || j != t.Count)
            return false;
        return Set(match, "percent_off", base2, pct2);
    }

    /// <summary>
    /// Advances i by the number of tokens consumed only when a number starting exactly at i is
    /// found.
    /// </summary>
    private static bool TryParseLeadingNumber(List<string> t, ref int i, out double value)
    {
        value = 0;
        if (i >= t.Count || !BuiltinNumberParse.TryParseCompound(t.GetRange(i, t.Count - i), out var raw, out var len) ||
            len < 1)
            return false;
        value = raw;
        i += len;
        return true;
    }

    /// <summary>
    /// Uses the first "percent" or "%" token, which must have at least one token before it to hold
    /// the percentage.
    /// </summary>
    private static bool TryPercent(List<string> t, int start, BuiltinMatch match)
    {
        var pct = -1;
        for (var i = start; i < t.Count; i++)
        {
            if (t[i] is "percent" or "%")
            {
                pct = i;
                break;
            }
        }

        if (pct <= start)
            return false;

        // The "off" phrasing belongs to TryPercentAdjust, which runs earlier, so it is declined
        // here.
        if (pct + 1 < t.Count && t[pct + 1] == "off")
            return false;

        var of = t.IndexOf("of", pct + 1);
        if (of < 0 || of + 1 >= t.Count)
            return false;

        // The percentage is read from the tokens before the percent word and the base from the
        // tokens after the first following "of". "15 percent of 200" becomes percent(15, 200),
        // which is 30.
        if (!BuiltinNumberParse.TryParseCompound(t.GetRange(start, pct - start), out var p, out _) ||
            !BuiltinNumberParse.TryParseCompound(t.GetRange(of + 1, t.Count - of - 1), out var b, out _))
            return false;

        return Set(match, "percent", p, b);
    }

    /// <summary>
    /// Writes the op and both operands in the invariant culture that Invoke parses with. It always
    /// returns true so recognizers can return its result directly.
    /// </summary>
    private static bool Set(BuiltinMatch match, string op, double left, double right)
    {
        match.Set("op", op);
        match.Set("left", left.ToString(CultureInfo.InvariantCulture));
        match.Set("right", right.ToString(CultureInfo.InvariantCulture));
        return true;
    }
}
