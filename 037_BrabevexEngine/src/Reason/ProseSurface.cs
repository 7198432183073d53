using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason;

/// <summary>Lexicon-resolved deterministic surface forms — no table of proper nouns.</summary>
public static class ProseSurface
{
    /// <summary>
    /// Full entity surface for prose: resolve the whole string first, then any grounded words inside, preserving spaces.
    /// ALL-LOWER surfaces of grounded <see cref="Tokens.OpClass.ProperNoun"/> words are promoted to Title case — the
    /// vocab stores canonical proper nouns lowercased; each capitalized word is re-resolved lowercase
    /// (honest, idempotent when already resolved).
    /// </summary>
    public static string ForEntity(string surface, Brabevex.Engine.Vocab.Vocab? vocab)
    {
        // Null, empty or whitespace input is returned unchanged, not trimmed.
        if (string.IsNullOrWhiteSpace(surface))
        {
            return surface;
        }

        var trimmed = surface.Trim();
        if (vocab is null)
        {
            return trimmed;
        }

        // The whole string is tried first so a multi-word lexicon entry keeps its stored display
        // instead of being resolved word by word.
        if (TryResolve(vocab, trimmed, out var whole))
        {
            return DisplayForClass(vocab, whole);
        }

        var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single unresolved word falls through to the trimmed input; splitting it would add
        // nothing.
        if (parts.Length > 1)
        {
            var outParts = new string[parts.Length];
            var any = false;
            for (var i = 0; i < parts.Length; i++)
            {
                if (TryResolve(vocab, parts[i], out var wid))
                {
                    outParts[i] = DisplayForClass(vocab, wid);
                    any = true;
                }
                else
                {
                    // Unresolved words keep their original casing; only resolved words take the
                    // lexicon display.
                    outParts[i] = parts[i];
                }
            }

            // When no word resolves, the trimmed input is returned, which also collapses runs of
            // spaces only in the resolved case.
            if (any)
            {
                return string.Join(' ', outParts);
            }
        }

        return trimmed;
    }

    private static string DisplayForClass(Brabevex.Engine.Vocab.Vocab vocab, uint id)
    {
        var display = vocab.Display(id);
        // Only proper nouns stored entirely lowercase are title-cased; a display with any capital,
        // such as "iPhone", stays as stored.
        return vocab.Class(id) == Tokens.OpClass.ProperNoun && IsAllLowerLetters(display)
            ? TitleCaseWords(display)
            : display;
    }

    /// <summary>First letter of each whitespace-separated word upper-cased (rest as stored) — prose for proper nouns.</summary>
    private static string TitleCaseWords(string s)
    {
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            if (w.Length == 0)
            {
                continue;
            }

            words[i] = char.ToUpperInvariant(w[0]) + (w.Length > 1 ? w.Substring(1) : string.Empty);
        }

        return string.Join(' ', words);
    }

    /// <summary>Surface for definition/list tails: the lexicon display form when resolved, else the trimmed input.</summary>
    public static string ForKind(string surface, Brabevex.Engine.Vocab.Vocab? vocab)
    {
        if (string.IsNullOrWhiteSpace(surface))
        {
            return surface;
        }

        var trimmed = surface.Trim();
        if (vocab is not null && TryResolve(vocab, trimmed, out var id))
        {
            var display = vocab.Display(id);
            return display;
        }

        if (!IsAllLowerLetters(trimmed))
        {
            return trimmed;
        }

        // Reached only when every letter is already lowercase, so this lowercases nothing
        // letter-wise and returns the trimmed text.
        return trimmed.ToLowerInvariant();
    }

    /// <summary>Title-cases multi-word <b>ALL-LOWER</b> prose using lexical class (F2 #202 proper-noun surfaces).</summary>
    public static string TitleIfLowerMultiWord(string s, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(s))
        {
            return s;
        }

        if (!IsAllLowerLetters(s))
        {
            return s;
        }

        var trimmed = s.Trim();
        // The determiner is ignored only for counting words: "the river" has one content word and
        // is left unchanged.
        var afterDet = lang.StripLeadingDeterminer(trimmed).Trim();
        if (afterDet.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
        {
            return s;
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            // Function words and articles stay lowercase, e.g. "the bank of england" becomes "the
            // Bank of England".
            if (w.Length == 0 || lang.IsFunctionWord(w) || lang.IsIndefiniteArticle(w)
                || string.Equals(w, lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            words[i] = char.ToUpperInvariant(w[0]) + (w.Length > 1 ? w.Substring(1) : string.Empty);
        }

        return string.Join(' ', words);
    }

    private static bool TryResolve(Brabevex.Engine.Vocab.Vocab vocab, string surface, out uint id)
    {
        // Exact lookup runs before the lowercase retry because vocab stores some entries with
        // capitals.
        if (vocab.TryGetId(surface, out id))
        {
            return true;
        }

        var lower = surface.ToLowerInvariant();
        if (!string.Equals(surface, lower, StringComparison.Ordinal) && vocab.TryGetId(lower, out id))
        {
            return true;
        }

        id = 0;
        return false;
    }

    /// <summary>Lower-only letters (title-case lexicon proper nouns like "Jackson" are not).</summary>
    private static bool IsAllLowerLetters(string s)
    {
        var any = false;
        foreach (var ch in s)
        {
            if (!char.IsLetter(ch))
            {
                continue;
            }

            any = true;
            if (char.IsUpper(ch))
            {
                return false;
            }
        }

        // Strings with no letters at all report false, so digit-only text is never treated as
        // all-lower.
        return any;
    }
}
