/*
 * Decides whether two sentences say the same thing, then uses that to flag or drop repeats.
 * AreNearDuplicates first tries cheap exact tests: normalized surface text, then the sentence
 * hash. Next it compares sets of singular, lower-case content words by Jaccard overlap. It rejects
 * the match if either side adds a real content word the other lacks. HasRepetition applies this to
 * every sentence pair in one text. DeduplicateLocal filters a list in order, comparing each
 * sentence with those already kept and with hashes of sentences said earlier.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Compose.Fluency;

/// <summary>Def. C1.8 — language-neutral repetition and restated-assertion fluency.</summary>
public static class RepetitionGate
{
    /// <summary>High lexical overlap marks restated sibling sentences (Saturn/Jupiter).</summary>
    public const double NearDuplicateThreshold = 0.5;

    public static bool AreNearDuplicates(string a, string b, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(lang);
        var na = NormalizeSurface(a);
        var nb = NormalizeSurface(b);
        // Text that normalizes to nothing is never a duplicate, even of another empty text.
        if (na.Length == 0 || nb.Length == 0) return false;
        if (string.Equals(na, nb, StringComparison.Ordinal)) return true;
        // The hash is taken over the trimmed original text, not the normalized form, so case or
        // spacing differences count only as far as the hash itself ignores them.
        if (Decode.SentenceHash.Compute(a.Trim()) == Decode.SentenceHash.Compute(b.Trim()))
            return true;
        var sa = ContentWords(a, lang);
        var sb = ContentWords(b, lang);
        // Overlap must be at least 0.5. For example, {saturn, planet, ring} and {jupiter, planet,
        // ring} share 2 words out of 4, giving exactly 0.5. That passes here, and the
        // exclusive-content check below then decides.
        if (sa.Count == 0 || sb.Count == 0) return false;
        if (Jaccard(sa, sb) < NearDuplicateThreshold) return false;
        // Both directions are checked, so a near-duplicate requires that neither side adds a word
        // outside the skipped classes; a superset sentence counts as an elaboration.
        if (HasSubstantialExclusiveContent(sa, sb, lang) ||
            HasSubstantialExclusiveContent(sb, sa, lang))
            return false;
        return true;
    }

    /// <summary>
    /// True when either side has a non-trivial content word absent from the other.
    /// Supersets (“myths are tales of gods”) are elaborations, not restatements.
    /// </summary>
    private static bool HasSubstantialExclusiveContent(
        IReadOnlySet<string> from,
        IReadOnlySet<string> other,
        ILanguage lang)
    {
        // The words here are already lower-case and singular. A word counts as substantial if it
        // has three or more letters, is not modal or claim filler, and is not an adverb,
        // determiner, preposition, conjunction or pronoun. One such word is enough to return true.
        foreach (var w in from)
        {
            if (other.Contains(w)) continue;
            if (w.Length < 3) continue;
            if (lang.ModalForceOf(w) != ModalForce.None) continue;
            if (lang.IsDiscourseClaimFiller(w)) continue;
            switch (lang.Classify(w))
            {
                case OpClass.Adverb:
                case OpClass.Det:
                case OpClass.Prep:
                case OpClass.Conj:
                case OpClass.Pron:
                    continue;
            }
            return true;
        }
        return false;
    }

    public static bool HasRepetition(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(text)) return false;
        var sentences = SplitSentences(text).ToList();
        if (sentences.Count < 2) return false;
        // Every pair is compared, so cost grows with the square of the sentence count; the first
        // near-duplicate pair ends the search.
        for (var i = 0; i < sentences.Count; i++)
        {
            for (var j = i + 1; j < sentences.Count; j++)
            {
                if (AreNearDuplicates(sentences[i], sentences[j], lang))
                    return true;
            }
        }
        return false;
    }

    public static bool IsSaid(string sentence, IReadOnlySet<ulong> saidHashes)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(saidHashes);
        // An empty hash set means nothing has been said yet, so no hash is computed.
        if (saidHashes.Count == 0) return false;
        var trimmed = sentence.Trim();
        if (trimmed.Length == 0) return false;
        var hash = Decode.SentenceHash.Compute(trimmed);
        return saidHashes.Contains(hash);
    }

    public static IReadOnlyList<string> DeduplicateLocal(
        IReadOnlyList<string> sentences,
        ILanguage lang,
        IReadOnlySet<ulong>? saidHashes = null)
    {
        ArgumentNullException.ThrowIfNull(sentences);
        ArgumentNullException.ThrowIfNull(lang);
        // An empty input list is returned as the same instance rather than a copy.
        if (sentences.Count == 0) return sentences;
        var kept = new List<string>(sentences.Count);
        foreach (var sentence in sentences)
        {
            if (string.IsNullOrWhiteSpace(sentence)) continue;
            var trimmed = sentence.Trim();
            // Sentences already said in earlier output are dropped before local comparison, and a
            // dropped sentence never blocks a later one.
            if (saidHashes is { Count: > 0 } && IsSaid(trimmed, saidHashes))
                continue;
            var dup = false;
            foreach (var prior in kept)
            {
                // Candidates are compared only with kept sentences, so of two near-duplicates the
                // earlier one survives.
                if (AreNearDuplicates(prior, trimmed, lang))
                {
                    dup = true;
                    break;
                }
            }
            // The kept entry is the original untrimmed sentence, while the comparisons above used
            // the trimmed one.
            if (!dup) kept.Add(sentence);
        }
        return kept;
    }

    private static HashSet<string> ContentWords(string surface, ILanguage lang)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in lang.SplitWords(surface))
        {
            var w = raw.ToLowerInvariant().TrimEnd('.', '!', '?', ',', ';', ':', '"', '\'');
            if (w.Length == 0) continue;
            // Function words, modals, both article kinds and taxonomic hedges are removed so
            // overlap reflects content; singularizing lets "planets" match "planet".
            if (lang.IsFunctionWord(w)) continue;
            if (lang.ModalForceOf(w) != ModalForce.None) continue;
            if (lang.IsIndefiniteArticle(w)) continue;
            if (string.Equals(w, lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase)) continue;
            if (lang.IsTaxonomicHedge(w)) continue;
            var norm = lang.SingularizeNoun(w).ToLowerInvariant();
            if (norm.Length != 0)
                set.Add(norm);
        }
        return set;
    }

    private static double Jaccard(IReadOnlySet<string> a, IReadOnlySet<string> b)
    {
        if (a.Count == 0 || b.Count == 0) return 0.0;
        var intersection = 0;
        foreach (var w in a)
        {
            if (b.Contains(w))
                intersection++;
        }
        // The union is computed by inclusion–exclusion: sets of 3 and 3 with 2 shared give a union
        // of 4 and a score of 2 / 4 = 0.5.
        var union = a.Count + b.Count - intersection;
        return union == 0 ? 0.0 : (double)intersection / union;
    }

    private static string NormalizeSurface(string surface)
    {
        var t = surface.Trim().ToLowerInvariant();
        // Splitting with a null separator array splits on any whitespace, and rejoining with
        // single spaces collapses runs, so "A  cat." and "a cat" both become "a cat".
        t = string.Join(' ', t.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return t.TrimEnd('.', '!', '?', ';', ':');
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
