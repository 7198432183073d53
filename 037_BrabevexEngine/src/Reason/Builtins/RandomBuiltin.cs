/*
 * Recognises coin, die, number-range, pick and shuffle prompts and answers each with a random
 * draw. TryMatch writes string keys (op, sides, lo, hi, items, seed) into a BuiltinMatch, and
 * Invoke later dispatches on op, so the two halves share nothing but that match. Every draw goes
 * through DrawU64 with a per-operation salt. With a seed key, the draw is a fixed function of seed
 * and salt, so a seeded prompt repeats its answer. Without one, the injected or tick-based source
 * is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>
/// Shuffle, pick from listed options, flip a coin, or roll a die — deterministic when given a seed,
/// otherwise a fresh draw each invocation.
/// </summary>
public sealed class RandomBuiltin : IHostBuiltinTool
{
    /// <summary>
    /// Joins pick and shuffle items into the one string stored under items, so items containing
    /// spaces come back whole from SplitItems.
    /// </summary>
    private const char ItemSep = '\u001f';

    /// <summary>
    /// The injected function receives the draw's salt and returns the unseeded value; null selects
    /// DefaultRandomU64.
    /// </summary>
    public RandomBuiltin(Func<ulong, ulong>? randomU64 = null) =>
        _randomU64 = randomU64 ?? DefaultRandomU64;

    public string Name => "random";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        // The coin check compares the whole lowered, trimmed prompt, so any extra word falls
        // through to the later checks.
        var lc = BuiltinPromptNormalize.LowerTrim(prompt);

        if (lc is "flip a coin" or "flip the coin" or "toss a coin")
        {
            match.Set("op", "coin");
            return true;
        }

        var tokens = BuiltinPromptNormalize.Tokenize(prompt);
        // Die form is roll, an optional article, then a die token: 'roll a d20' gives sides 20 and
        // 'roll the die' gives 6.
        if (tokens.Count >= 2 && tokens[0] == "roll")
        {
            var i = 1;
            if (i < tokens.Count &&
                tokens[i] is "a" or "an" or "the")
                i++;
            if (i < tokens.Count && TryParseDie(tokens[i], out var diceSides))
            {
                match.Set("op", "die");
                match.Set("sides", diceSides.ToString(CultureInfo.InvariantCulture));
                return true;
            }
        }

        if (lc.StartsWith("pick a random number between ", StringComparison.Ordinal) ||
            lc.StartsWith("random number between ", StringComparison.Ordinal))
        {
            // Takes the first two tokens that parse as integers anywhere in the prompt. 'random
            // number between 10 and 3' yields 10 and 3, which are reordered below to lo 3, hi 10.
            var nums = tokens
                .Select(t => long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                    ? v
                    : (long?)null)
                .Where(v => v is not null)
                .Select(v => v!.Value)
                .Take(2)
                .ToList();

            match.Set("op", "range");
            if (nums.Count == 2)
            {
                var lo = Math.Min(nums[0], nums[1]);
                var hi = Math.Max(nums[0], nums[1]);
                match.Set("lo", lo.ToString(CultureInfo.InvariantCulture));
                match.Set("hi", hi.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // A range prompt with fewer than two numbers still matches and falls back to
                // 1..100.
                match.Set("lo", "1");
                match.Set("hi", "100");
            }

            return true;
        }

        // Receives the lowered text, so picked and shuffled items are echoed back in lower case.
        if (TryPickOrShuffle(lc, match))
            return true;

        return false;
    }

    /// <summary>
    /// Each op uses its own salt, so under one seed a coin flip and a die roll do not reuse the
    /// same draw. An unknown or missing op gives the refusal text.
    /// </summary>
    public string Invoke(BuiltinMatch match) =>
        match.Get("op", "") switch
        {
            "coin" => DrawU64(match, salt: 1) % 2 == 0 ? "Heads." : "Tails.",
            "die" => RollDie(match),
            "range" => RollRange(match),
            "pick" => PickOne(match),
            "shuffle" => ShuffleList(match),
            _ => "I can't do that."
        };

    /// <summary>Optional trailing ` with seed N` on any random-list prompt.</summary>
    private bool TryPickOrShuffle(string lc, BuiltinMatch match)
    {
        var body = lc;
        string? seedFromText = null;
        // The seed suffix is cut before prefix matching so its number never becomes a list item.
        // It is written to the match only if a shuffle or pick form then matches.
        if (TryStripSeed(ref body, out var strippedSeed))
            seedFromText = strippedSeed;

        if (TryMatchShuffle(body, out var shuffleItems))
        {
            match.Set("op", "shuffle");
            match.Set("items", string.Join(ItemSep, shuffleItems));
            if (seedFromText is not null)
                match.Set("seed", seedFromText);
            return true;
        }

        if (TryMatchPick(body, out var options))
        {
            match.Set("op", "pick");
            match.Set("items", string.Join(ItemSep, options));
            if (seedFromText is not null)
                match.Set("seed", seedFromText);
            return true;
        }

        return false;
    }

    private static bool TryMatchPick(string body, out List<string> items)
    {
        items = [];
        // The first prefix the body starts with decides. If its list fails to parse, the method
        // returns false without trying a shorter prefix or the mid-sentence forms.
        foreach (var prefix in new[]
                 {
                     "randomly choose one of ", "randomly pick one of ",
                     "randomly choose among ", "randomly pick among ",
                     "randomly choose from ", "randomly pick from ",
                     "choose randomly among ", "choose randomly from ", "choose randomly one of ",
                     "pick randomly among ", "pick randomly from ", "pick randomly one of ",
                     "choose one of ", "choose one from ",
                     "select one of ", "select one from ",
                     "pick one of ", "pick one from ",
                     "choose among ", "choose from ",
                     "select among ", "select from ",
                     "pick among ", "pick from "
                 })
        {
            if (!body.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            var listPart = body[prefix.Length..].Trim();
            if (!TryParseOptions(listPart, out items))
                return false;

            return true;
        }

        // These cues may follow a lead-in, e.g. 'i can't decide, pick one of tea or coffee'.
        // Unlike the prefixes, a failed parse here moves on to the next cue.
        foreach (var mid in new[]
                 {
                     " pick one of ", " choose one of ", " pick from ", " choose from ",
                     " choose among ", " pick among ",
                     " choose randomly among ", " choose randomly from ",
                     " pick randomly from ", " pick randomly among "
                 })
        {
            var idx = body.IndexOf(mid, StringComparison.Ordinal);
            if (idx < 0)
                continue;

            var listPart = body[(idx + mid.Length)..].Trim();
            if (TryParseOptions(listPart, out items))
                return true;
        }

        return false;
    }

    private static bool TryMatchShuffle(string body, out List<string> items)
    {
        items = [];
        foreach (var prefix in new[]
                 {
                     "shuffle the list of ", "shuffle the list ",
                     "shuffle list of ", "shuffle list ",
                     "randomize the order of ", "randomize order of ",
                     "randomize the list ",
                     "shuffle ", "randomize "
                 })
        {
            if (!body.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            var listPart = body[prefix.Length..].Trim();
            // Removes an 'of' left behind by a shorter prefix: 'randomize the list of a, b, c'
            // matches 'randomize the list ' and leaves 'of a, b, c'.
            if (listPart.StartsWith("of ", StringComparison.Ordinal))
                listPart = listPart[3..].Trim();

            if (!TryParseOptions(listPart, out items))
                return false;

            return true;
        }

        return false;
    }

    /// <summary>Comma / " or " / " and " separated options; falls back to whitespace split.</summary>
    private static bool TryParseOptions(string listPart, out List<string> items)
    {
        items = [];
        if (string.IsNullOrWhiteSpace(listPart))
            return false;

        // Rewriting ' or ' and ' and ' as commas makes 'tea or coffee' and 'red, green and blue'
        // split like plain comma lists.
        var normalized = listPart
            .Replace(" or ", ", ", StringComparison.Ordinal)
            .Replace(" and ", ", ", StringComparison.Ordinal);

        var fromCommas = normalized
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // One piece means no separators were found, so 'red green blue' is split on whitespace
        // into three items. A single word still yields one item and fails the count check.
        if (fromCommas.Count == 1)
            fromCommas = fromCommas[0].Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries).ToList();

        foreach (var raw in fromCommas)
        {
            var trimmed = TrimOptionToken(raw);
            if (trimmed.Length == 0 || IsListGlue(trimmed))
                continue;

            items.Add(trimmed);
        }

        return items.Count >= 2;
    }

    private static string TrimOptionToken(string token)
    {
        var t = token.Trim();

        // Strips one pair of matching quotes before the punctuation loop; a quoted pizza! ends up
        // as pizza.
        if (t.Length >= 2 && ((t[0] == '"' && t[^1] == '"') || (t[0] == '\'' && t[^1] == '\'')))
            t = t[1..^1].Trim();

        var end = t.Length;
        // Trailing non-alphanumerics are cut, but a combining mark or surrogate half stops the
        // loop, so final accents and characters outside the basic plane stay.
        while (end > 0 && !char.IsLetterOrDigit(t[end - 1]) &&
               CharUnicodeInfo.GetUnicodeCategory(t[end - 1]) is not (UnicodeCategory.NonSpacingMark
                   or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.Surrogate))
            end--;

        return end == t.Length ? t : t[..end];
    }

    private static bool IsListGlue(string token) =>
        token is "the" or "one" or "a" or "an" or "of" or "list" or "from" or "items" or "these"
            or "those" or "among" or "options" or "choices" or "between" or "option" or "choice" or "please"
            or "following" or "randomly";

    private static bool TryStripSeed(ref string body, out string seedText)
    {
        seedText = "";
        // ' with seed ' is tried before ' seed ', and LastIndexOf takes the last occurrence. So
        // 'pick from a, b with seed 42' loses the whole suffix and yields seed text 42. A tail
        // that is not one ulong token leaves the body unchanged.
        foreach (var sep in new[] { " with seed ", " seed " })
        {
            var idx = body.LastIndexOf(sep, StringComparison.Ordinal);
            if (idx < 0)
                continue;

            var tail = body[(idx + sep.Length)..].Trim();
            if (tail.Length == 0 || tail.Contains(' ', StringComparison.Ordinal))
                continue;

            if (!ulong.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                continue;

            seedText = tail;
            body = body[..idx].Trim();
            return true;
        }

        return false;
    }

    private string PickOne(BuiltinMatch match)
    {
        var items = SplitItems(match);
        // Only an empty list is refused here; TryParseOptions never lets TryMatch store fewer than
        // two items.
        if (items.Count == 0)
            return "I need at least two options to pick from.";

        // Draw modulo count is an index in 0..Count-1; a draw of 7 over three items picks index 1.
        var idx = (int)(DrawU64(match, salt: 19) % (ulong)items.Count);
        return items[idx] + ".";
    }

    private string ShuffleList(BuiltinMatch match)
    {
        var items = SplitItems(match);
        if (items.Count == 0)
            return "I need at least two items to shuffle.";

        // Fisher-Yates from the end: position i swaps with some j in 0..i. Each i uses salt 23+i,
        // so a seeded shuffle gets a different value at each step instead of one repeated draw.
        for (var i = items.Count - 1; i > 0; i--)
        {
            var j = (int)(DrawU64(match, salt: 23 + (uint)i) % (uint)(i + 1));
            (items[i], items[j]) = (items[j], items[i]);
        }

        return FormatList(items) + ".";
    }

    private static List<string> SplitItems(BuiltinMatch match)
    {
        var blob = match.Get("items", "");
        if (blob.Length == 0)
            return [];

        return blob.Split(ItemSep, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static string FormatList(IReadOnlyList<string> items)
    {
        if (items.Count == 0)
            return "";
        if (items.Count == 1)
            return items[0];
        if (items.Count == 2)
            return $"{items[0]} and {items[1]}";

        var sb = new StringBuilder();
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0)
                sb.Append(i == items.Count - 1 ? ", and " : ", ");
            sb.Append(items[i]);
        }

        return sb.ToString();
    }

    private string RollDie(BuiltinMatch match)
    {
        var sides = long.Parse(match.Get("sides", "6"), CultureInfo.InvariantCulture);
        if (sides < 2)
            return "A die needs at least 2 sides.";

        // Draw modulo sides is 0..sides-1, and +1 shifts it to a face in 1..sides; a draw of 41 on
        // a d20 gives 2.
        var roll = DrawU64(match, salt: 7) % (ulong)sides + 1;
        return $"{roll}.";
    }

    private string RollRange(BuiltinMatch match)
    {
        var lo = long.Parse(match.Get("lo", ""), CultureInfo.InvariantCulture);
        var hi = long.Parse(match.Get("hi", ""), CultureInfo.InvariantCulture);
        if (hi <= lo)
            return $"Range needs hi > lo (got {lo}..{hi}).";

        // The span counts both ends: lo 3, hi 10 gives 8 values and a result in 3..10. Equal
        // bounds were refused above, so 'between 5 and 5' gets the error text.
        var span = (ulong)(hi - lo + 1);
        var n = (long)(DrawU64(match, salt: 13) % span) + lo;
        return $"{n}.";
    }

    private static bool TryParseDie(string token, out long sides)
    {
        sides = 0;
        var t = token.ToLowerInvariant();
        if (t == "die")
        {
            sides = 6;
            return true;
        }

        if (t.StartsWith('d') &&
            long.TryParse(t[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out sides) &&
            sides >= 2)
            return true;

        return false;
    }

    private ulong DrawU64(BuiltinMatch match, ulong salt)
    {
        // A seed in the match makes the result depend only on seed and salt. A seed that does not
        // parse as a ulong falls back to the unseeded source.
        if (match.TryGet("seed", out var seedText) &&
            ulong.TryParse(seedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed))
            return Mix(seed, salt);

        return _randomU64(salt);
    }

    private static ulong Mix(ulong seed, ulong salt) =>
        seed * 11400714819323198485UL + salt * 2654435761UL;

    /// <summary>
    /// The tick count is in milliseconds, so calls within the same tick differ only by the salt
    /// term.
    /// </summary>
    private static ulong DefaultRandomU64(ulong salt) =>
        unchecked((ulong)(Environment.TickCount64 * 2654435761L)) + salt * 11400714819323198485UL;

    private readonly Func<ulong, ulong> _randomU64;
}
