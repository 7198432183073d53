/*
 * Answers questions about strings by computing over the text itself rather than recalling answers.
 * TryMatch trims the prompt and tries phrasings in a fixed order: length prefixes, a
 * letter-occurrence form, the shared TextCountQuery reader for "how many"/"count", then spell and
 * reverse. It records the chosen op, the target and, for character counts, the letter in a
 * BuiltinMatch. Invoke reads those same keys back and dispatches on op, so the key names and op
 * strings must stay in step between the two methods.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>String lengths, letter counts, spelling, and reversal — not authored
/// case lines. Counting <em>r</em> in <em>strawberry</em> must compute, not
/// regurgitate a prior answer from memory.</summary>
public sealed class StringOpsBuiltin : IHostBuiltinTool
{
    public string Name => "string_ops";

    private static readonly ILanguage Lang = new English();

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        // Trailing punctuation is removed before any matching, so "how long is cat?" yields the
        // target "cat". lc is used only for prefix tests, while targets are sliced from trimmed so
        // the user's casing is kept.
        string trimmed = TrimTrailingPunct(prompt.Trim());
        string lc = trimmed.ToLowerInvariant();


        // The first matching prefix wins. TryTarget also rejects an empty remainder, so "how long
        // is" on its own falls through to the later branches.
        foreach (var (prefix, op) in new[]
        {
            ("what is the length of ", "length"),
            ("how long is ", "length"),
        })
        {
            if (lc.StartsWith(prefix, StringComparison.Ordinal)
                && TryTarget(trimmed, lc, prefix, out var t))
            {
                match.Set("op", op);
                match.Set("target", t);
                return true;
            }
        }

        // "letters of r is in strawberry" — quoted letter, then explicit "in".
        if (TryLetterOccurrenceSurface(trimmed, out char letter, out var target2))
        {
            // This check runs ahead of the how-many branch, so a prompt naming one letter beside
            // "letter" or "character" becomes char_count without ever consulting TextCountQuery.
            match.Set("op", "char_count");
            match.Set("char", letter.ToString());
            match.Set("target", target2);
            return true;
        }

        // The Contains test already covers a "how many " prefix, so any prompt mentioning it
        // reaches TextCountQuery. A null result leaves the prompt for the spell and reverse
        // checks.
        if ((lc.StartsWith("how many ", StringComparison.Ordinal)
            || lc.StartsWith("count ", StringComparison.Ordinal)
            || lc.Contains("how many ", StringComparison.Ordinal))
            && TextCountQuery.Read(Lang, trimmed) is { } count)
        {
            match.Set("op", count.Op switch
            {
                TextCountOp.Letters => "letter_count",
                TextCountOp.Words => "word_count",
                _ => "char_count",
            });
            match.Set("target", StripQualifier(count.Target));
            if (count.Op == TextCountOp.Char)
                match.Set("char", count.Letter.ToString());
            return true;
        }

         if (lc.StartsWith("spell ", StringComparison.Ordinal)
            && TryTarget(trimmed, lc, "spell ", out var spellTarget))
        {
            match.Set("op", "spell");
            match.Set("target", spellTarget);
            return true;
        }

        if (lc.StartsWith("reverse ", StringComparison.Ordinal) &&
            TryTarget(trimmed, lc, "reverse ", out var revTarget))
        {
            match.Set("op", "reverse");
            match.Set("target", StripQualifier(revTarget));
            return true;
        }

        return false;
    }

    public string Invoke(BuiltinMatch match)
    {
        string op = match.Get("op");
        string target = match.Get("target");
        // word_count splits on any whitespace and drops empty pieces, so "a  b" counts as 2 words.
        // length counts UTF-16 chars including spaces, so "ice cream" gives 9. char_count uses the
        // first character of "char", which TryMatch stores as a one-character string.
        return op switch
        {
            "letter_count" => LetterCount(target),
            "char_count" => CharCount(target, match.Get("char")[0]),
            "word_count" => $"{target.Split(
                null as char[], StringSplitOptions.RemoveEmptyEntries).Length} words.",
            "length" => $"{target} is {target.Count()} characters long.",
            "spell" => Spell(target),
            "reverse" => new string(target.Reverse().ToArray()),
            _ => "I can't do that.",
        };
    }

    private static string LetterCount(string target)
    {
        int letters = target.Count(char.IsLetter);
        return $"{target} has {letters} letter{(letters == 1 ? "" : "s")}.";
    }

    private static string CharCount(string target, char ch)
    {
        // Only the text is lowercased, so a lowercase ch, as the letter-occurrence path stores it,
        // matches both cases. For example, 'r' in "Strawberry" gives "appears 3 times".
        int n = target.Count(c => char.ToLowerInvariant(c) == ch);
        return $"The letter '{ch}' appears {n} time{(n == 1 ? "" : "s")} in {target}.";
    }

    private static string Spell(string target)
    {
        // Whitespace is dropped and letters are uppercased, so "ice cream" becomes "ice cream:
        // I-C-E-C-R-E-A-M".
        var letters = target.Where(c => !char.IsWhiteSpace(c)).Select(c => char.ToUpperInvariant(c))
            .Select(c => c.ToString()).ToList();
        return letters.Count == 0 ? "Nothing to spell." : target + ": " + string.Join("-", letters);
    }

    private static bool TryTarget(string trimmed, string lc, string prefix,
        out string target)
    {
        target = string.Empty;
        if (!lc.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        target = StripQualifier(trimmed[prefix.Length..].Trim());
        return target.Length > 0;
    }

    private static string TrimTrailingPunct(string s)
    {
        int end = s.Length;
        // Walks backward over every trailing character that is not an ASCII letter or digit.
        // "strawberry?!" becomes "strawberry", and an all-punctuation prompt becomes empty.
        while (end > 0 && !char.IsAsciiLetterOrDigit(s[end - 1]))
            end--;
        return s[..end];
    }

    /// <summary>"the word cat" → "cat"; "the string x y" → "x y".</summary>
    private static string StripQualifier(string s)
    {
        // Only the first matching qualifier is removed, case-insensitively, so "The Word cat"
        // gives "cat".
        foreach (var pfx in new[] { "the word ", "the string ", "the letters ", "the phrase ",
                                    "the text " })
        {
            if (s.StartsWith(pfx, StringComparison.OrdinalIgnoreCase))
                return s[pfx.Length..].Trim();
        }
        return s.Trim();
    }

    /// <summary>Fluent primitive: "how many letters of r is in strawberry" — quoted
    /// character + optional qualifier + target after "in".</summary>
    private static bool TryLetterOccurrenceSurface(string prompt, out char ch, out string target)
    {
        ch = '\0';
        target = "";
        var tokens = BuiltinPromptNormalize.Tokenize(prompt);
        if (tokens.Count < 5)
            return false;

        int letterQuery = -1;
        for (int i = 0; i < tokens.Count; i++)
        {
            string t = tokens[i];
            // The letter word must be followed by a single-letter token. For "letter" and
            // "letters" only, it may instead be preceded by one. So "the letter r in ..." and "r
            // letters in ..." both qualify, but "r character" does not. The first qualifying
            // position wins.
            if ((t == "letter" || t == "letters" || t == "character" || t == "characters")
                && ((i + 1 < tokens.Count && IsSingleLetterToken(tokens[i + 1], out ch))
                    || (i > 0 && IsSingleLetterToken(tokens[i - 1], out ch)
                        && (tokens[i] == "letter" || tokens[i] == "letters"))))
            {
                letterQuery = i;
                break;
            }
        }
        if (letterQuery < 0 || ch == '\0')
            return false;

        // "in" is searched for only from the letter word onward, so an earlier "in" is ignored. If
        // "count the letter r in strawberry" is tokenized into those six words, inAt is 4 and the
        // target starts at "strawberry".
        int inAt = tokens.FindIndex(letterQuery, w => w == "in");
        if (inAt < 0 || inAt + 1 >= tokens.Count)
            return false;
        int j = inAt + 1;
        while (j < tokens.Count && tokens[j] is "the" or "a" or "an" or "word" or "string")
            j++;
        if (j >= tokens.Count)
            return false;
        // As a fallback, the remaining tokens are glued together without spaces. If the first
        // token containing a letter is made of letters only, it replaces that result, so
        // "strawberry please" yields "strawberry".
        target = string.Join("", tokens.Skip(j).Where(w => w is not ("word" or "string")));
        var first = tokens.Skip(j).FirstOrDefault(w => w.Any(char.IsLetter));
        if (!string.IsNullOrEmpty(first) && first.All(char.IsLetter))
            target = first;
        return target.Length > 0;
    }

    private static bool IsSingleLetterToken(string tok, out char ch)
    {
        ch = '\0';
        string t = tok;
        // Possessive and plural spellings collapse to a single letter, so "r's" and "rs" both give
        // 'r'.
        if (t.EndsWith("'s", StringComparison.Ordinal))
            t = t[..^2];
        else if (t.Length == 2 && t[1] == 's')
            t = t[..1];
        if (t.Length == 1 && char.IsLetter(t[0]))
        {
            ch = char.ToLowerInvariant(t[0]);
            return true;
        }
        return false;
    }
}
