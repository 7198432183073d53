/*
 * Flags two article errors in generated text. The first is a copula followed, after at most one
 * modal or level-hedge word, by an indefinite article and then a determiner or an adjective. The
 * second is two adjacent determiners where the second is not a counting word. The attributive
 * check cuts text into sentences at '.', '!' and '?' and removes a short answer lead such as "yes
 * —" from each. All word splitting and word-class tests come from the language object, and every
 * public method returns false on blank input.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Compose.Fluency;

/// <summary>Def. 2.1.8 / L2 — language-neutral article–noun fluency.</summary>
public static class DeterminerGate
{
    /// <summary>
    /// Each sentence is checked on its own, so a copula at the end of one sentence never pairs with
    /// an article in the next; the first failing sentence returns true.
    /// </summary>
    public static bool HasIllicitAttrArticle(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var clause in SplitSentences(text))
        {
            if (HasIllicitAttrArticleClause(clause, lang)) return true;
        }
        return false;
    }

    public static bool HasIllicitAttrArticleClause(string clause, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(clause);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(clause)) return false;

        var words = lang.SplitWords(StripAnswerLead(clause));
        if (words.Count < 3) return false;

        // The loop stops two short of the end because the pattern needs at least a copula, an
        // article and one word after it.
        for (var i = 0; i < words.Count - 2; i++)
        {
            if (!lang.IsCopulaForm(words[i])) continue;
            var j = i + 1;
            // Only one modal or level hedge may sit between copula and article, so "is usually a
            // red" still reaches the article, but two hedges in a row do not.
            if (j < words.Count && (lang.ModalForceOf(words[j]) != ModalForce.None || IsLevelHedge(words[j])))
                j++;
            if (j >= words.Count || !lang.IsIndefiniteArticle(words[j]) || j + 1 >= words.Count)
                continue;
            if (IsDeterminerSurface(words[j + 1], lang)) return true;
            // Trailing punctuation and quotes are cut before classifying, so a sentence-final
            // "red." is still looked up as "red".
            var word = words[j + 1].TrimEnd('.', '!', '?', ',', ';', ':', '"', '\'').ToLowerInvariant();
            if (word.Length != 0 && lang.Classify(word) == OpClass.Adjective)
                return true;
        }

        return false;
    }

    public static bool HasDoubleDeterminer(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(text)) return false;

        var words = lang.SplitWords(text);
        // Adjacent pairs are checked left to right; a number or ordinal in second place, as in
        // "the two", is allowed, while "the a" is not.
        for (var i = 0; i < words.Count - 1; i++)
        {
            if (IsDeterminerSurface(words[i], lang) &&
                IsDeterminerSurface(words[i + 1], lang) &&
                !IsCountingWord(words[i + 1], lang))
                return true;
        }

        return false;
    }

    private static bool IsCountingWord(string word, ILanguage lang)
    {
        var w = word.ToLowerInvariant().TrimEnd('.', ',', ';', ':');
        if (w.Length == 0) return false;
        // An indefinite article is never treated as a counting word, even if the language also
        // gives it a number value.
        if (lang.IsIndefiniteArticle(w)) return false;
        if (lang.IsOrdinal(w)) return true;
        if (lang.NumberWordValue(w).HasValue) return true;
        return char.IsAsciiDigit(w[0]);
    }

    private static bool IsDeterminerSurface(string word, ILanguage lang)
    {
        var w = word.ToLowerInvariant().TrimEnd('.', ',', ';', ':');
        if (lang.IsIndefiniteArticle(w)) return true;
        if (string.Equals(w, lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase)) return true;
        if (lang.IsSecondaryDeterminer(w)) return true;
        var cls = lang.Classify(w);
        return cls is OpClass.Det or OpClass.Poss;
    }

    private static bool IsLevelHedge(string word)
    {
        var w = word.ToLowerInvariant();
        return w is "typically" or "usually" or "generally" or "often";
    }

    private static string StripAnswerLead(string surface)
    {
        var text = surface.Trim();
        // An em dash is searched for first, with the first hyphen as fallback; the lead is removed
        // only when the dash sits within the first 12 characters and the text before it is one of
        // the listed answer words, e.g. "Yes — a cat is" becomes "a cat is".
        var emDash = text.IndexOf('—');
        if (emDash < 0)
            emDash = text.IndexOf('-');
        if (emDash >= 0 && emDash < 12)
        {
            var head = text[..emDash].Trim().ToLowerInvariant();
            if (head is "yes" or "no" or "usually" or "not necessarily" or "probably" or "possibly")
                return text[(emDash + 1)..].Trim();
        }
        return text;
    }

    private static IEnumerable<string> SplitSentences(string text)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is '.' or '!' or '?')
            {
                var sentence = text[start..(i + 1)].Trim();
                if (sentence.Length > 0) yield return sentence;
                start = i + 1;
            }
        }
        if (start < text.Length)
        {
            var tail = text[start..].Trim();
            if (tail.Length > 0) yield return tail;
        }
    }
}
