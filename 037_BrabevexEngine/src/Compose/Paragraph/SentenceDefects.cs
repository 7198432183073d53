using System.Text;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Sentence-level defect predicates (<c>EndsInPreposition</c>,
/// <c>TrimDanglingTail</c>, <c>EndsInPossessive</c>,
/// <c>HasOrphanedSmallNumber</c>, <c>HasConsecutivePrepositions</c>,
/// <c>FluencyScore</c>). Every member takes its vocab / language /
/// compounds / oracle as parameters.
/// </summary>
public static class SentenceDefects {
    /// <summary>
    /// True when the sentence's last word (after trailing punctuation is
    /// stripped) is a preposition. Vocab class is the contract: only
    /// class == Prep hits.
    /// </summary>
    public static bool EndsInPreposition(string sentence, Vocab.Vocab vocab) {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(vocab);
        string trimmed = TrimNonAlnumEnd(sentence).TrimEnd();
        string last = LastWord(trimmed);
        if (last.Length == 0) return false;
        string lower = last.ToLowerInvariant();
        return vocab.TryGetId(lower, out uint id) && vocab.Class(id) == OpClass.Prep;
    }

    /// <summary>
    /// Trims a dangling tail off a sentence: when the last word is a
    /// preposition, an approximating modifier ("around", "about",
    /// "approximately", "circa", "near", "nearly") or a short unknown
    /// fragment, the sentence is cut at its last comma and closed with a
    /// period. Returns the sentence unchanged when nothing dangles, and
    /// null when the tail cannot be cut away.
    /// </summary>
    public static string TrimDanglingTail(string sentence, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(vocab);
        string trimmed = TrimNonAlnumEnd(sentence).TrimEnd();
        string last = LastWord(trimmed).ToLowerInvariant();
        if (last.Length == 0) return sentence;
        // A dangling adposition is the corpus class, not a fixed spelling.
        bool danglingAdp = vocab.TryGetId(last, out uint adpLastId) && vocab.Class(adpLastId) == OpClass.Prep;
        // These approximators may not be Prep class in the vocabulary, so they are listed by
        // spelling.
        bool danglingModifier = last == "around" || last == "about"
            || last == "approximately" || last == "circa" || last == "near" || last == "nearly";
        // Example: a trailing "xq" missing from the vocabulary counts as a dangling fragment; a
        // known non-Unknown two-letter word does not.
        bool danglingFragment = last.Length <= 2
            && (!vocab.TryGetId(last, out uint fragId) || vocab.Class(fragId) == OpClass.Unknown);
        if (!danglingAdp && !danglingModifier && !danglingFragment) return sentence;
        int cut = trimmed.LastIndexOf(',');
        // A comma at index 0 or no comma leaves nothing to keep, so the caller must drop the
        // sentence.
        if (cut <= 0) return null; // un-cuttable → drop, never ship
        string head = trimmed.Substring(0, cut).TrimEnd();
        if (head.Length == 0) return null;
        return head + ".";
    }

    /// <summary>True when the sentence's last word ends in "'s" or "s'".</summary>
    public static bool EndsInPossessive(string sentence) {
        ArgumentNullException.ThrowIfNull(sentence);
        string last = LastWord(TrimPunctAndSpaceKeepApostrophe(sentence));
        if (last.Length == 0) return false;
        return last.EndsWith("'s", StringComparison.Ordinal) || last.EndsWith("s'", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when a one- or two-digit number is not followed by a word that
    /// can carry it: it ends the sentence, is followed by punctuation only
    /// or another number, or by a known word that is not a noun, adjective
    /// or unknown-class word.
    /// </summary>
    public static bool HasOrphanedSmallNumber(string sentence, Vocab.Vocab vocab) {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(vocab);
        string[] words = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++) {
            string word = TrimPunct(words[i]);
            // Only one- or two-digit numbers are checked; longer numbers such as years are
            // ignored.
            if (word.Length == 0 || word.Length > 2 || !AllDigits(word)) continue;
            if (i + 1 >= words.Length) return true;
            string next = TrimPunct(words[i + 1]).ToLowerInvariant();
            if (next.Length == 0) return true;
            if (AllDigits(next)) return true;
            // An unknown next word is allowed to carry the number; only a known closed-class word
            // orphans it.
            if (vocab.TryGetId(next, out uint nextId)
                && vocab.Class(nextId) is not (OpClass.Unknown or OpClass.CommonNoun
                    or OpClass.ProperNoun or OpClass.Adjective))
                return true;
        }
        return false;
    }

    private static bool AllDigits(string s) {
        foreach (char c in s)
            if (!char.IsAsciiDigit(c)) return false;
        // An empty string is not all digits, despite the loop passing vacuously.
        return s.Length > 0;
    }

    private static string TrimPunct(string word) {
        int start = 0;
        int end = word.Length;
        while (start < end && !char.IsLetterOrDigit(word[start])) start++;
        while (end > start && !char.IsLetterOrDigit(word[end - 1])) end--;
        return word.Substring(start, end - start);
    }

    /// <summary>True when two prepositions follow each other directly.</summary>
    public static bool HasConsecutivePrepositions(string sentence, Vocab.Vocab vocab) {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(vocab);
        bool prevIsPrep = false;
        foreach (string raw in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
            // A token with no letters or digits, such as a lone dash, breaks a preposition run.
            string word = AlphaNumericOnly(raw);
            if (word.Length == 0) {
                prevIsPrep = false;
                continue;
            }
            bool isPrep = vocab.TryGetId(word.ToLowerInvariant(), out uint id) && vocab.Class(id) == OpClass.Prep;
            if (isPrep && prevIsPrep) return true;
            prevIsPrep = isPrep;
        }
        return false;
    }

    /// <summary>
    /// Mean log trigram count over the sentence's known tokens (compounds
    /// first, then vocabulary words); null when fewer than three words or
    /// known tokens are available.
    /// </summary>
    public static double? FluencyScore(string sentence, ILanguage lang, Vocab.Vocab vocab,
        CompoundStore compounds, INgramOracle oracle) {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(oracle);
        IReadOnlyList<string> words = lang.SplitWords(sentence);
        if (words.Count < 3) return null;
        var ids = new List<TokenId>(words.Count);
        foreach (string word in words) {
            string lower = word.ToLowerInvariant();
            uint? compoundId = compounds.TryLookup(lower);
            if (compoundId.HasValue)
                ids.Add(TokenId.From(compoundId.Value));
            else if (vocab.TryGetId(lower, out uint wordId))
                ids.Add(TokenId.From(wordId));
        }
        // Words found in neither store are dropped, so the trigrams span the remaining known
        // tokens even across gaps.
        if (ids.Count < 3) return null;
        double sum = 0d;
        int count = 0;
        for (int i = 0; i + 2 < ids.Count; i++) {
            ulong tri = oracle.Trigram(ids[i], ids[i + 1], ids[i + 2]);
            // Adding 1 keeps an unseen trigram at log 1 = 0 rather than minus infinity.
            sum += Math.Log(1d + tri);
            count++;
        }
        if (count == 0) return null;
        return sum / count;
    }

    private static string TrimNonAlnumEnd(string s) {
        int end = s.Length;
        while (end > 0) {
            char c = s[end - 1];
            // Letters of any script stop the trim, but only ASCII digits do.
            if (char.IsLetter(c) || char.IsAsciiDigit(c)) break;
            end--;
        }
        return end != s.Length ? s.Substring(0, end) : s;
    }

    private static string TrimPunctAndSpaceKeepApostrophe(string s) {
        int end = s.Length;
        while (end > 0) {
            char c = s[end - 1];
            // The apostrophe stops the trim so a trailing "s'" survives for the possessive check;
            // symbols that are neither whitespace nor punctuation also stop it.
            if (c == '\'' || char.IsAsciiLetterOrDigit(c)
                || (!char.IsWhiteSpace(c) && !char.IsPunctuation(c) && !IsAsciiPunctuation(c)))
                break;
            end--;
        }
        return end != s.Length ? s.Substring(0, end) : s;
    }

    private static bool IsAsciiPunctuation(char c)
        => c is (>= '!' and <= '/') or (>= ':' and <= '@') or (>= '[' and <= '`') or (>= '{' and <= '~');

    private static string LastWord(string s) {
        string trimmed = s.TrimEnd();
        int space = trimmed.LastIndexOf(' ');
        return space >= 0 ? trimmed.Substring(space + 1) : trimmed;
    }

    private static string AlphaNumericOnly(string s) {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsLetter(c) || char.IsAsciiDigit(c)) sb.Append(c);
        return sb.ToString();
    }
}
