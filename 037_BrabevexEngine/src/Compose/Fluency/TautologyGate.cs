/*
 * Detects clauses whose complement only repeats the subject. Each sentence is split into subject
 * and complement at every copula. If the sentence opens with a polar auxiliary, it is first split
 * around its article. IsTautologicalPair then tries four tests in order: equal head words, a
 * complement ending with the subject's content words, a hedged complement restating the subject,
 * and a relational adjective built on the subject's stem. Sides are normalized by dropping
 * determiners, modals, taxonomic hedges and function words, then singularizing, all through the
 * language object.
 */
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Compose.Fluency;

/// <summary>Def. C1.7 / 2.4.1 — claim redundancy from linguistic word-class structure.</summary>
public static class TautologyGate
{
    public static bool IsTautologicalPair(string subject, string complement, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(complement);
        ArgumentNullException.ThrowIfNull(lang);

        var subjSurface = NormalizeSide(subject, lang);
        var compSurface = NormalizeSide(complement, lang);
        // A side that reduces to no content word is never tautological.
        if (subjSurface.Length == 0 || compSurface.Length == 0)
            return false;

        // A shared head word alone decides only when the complement has at most one content word,
        // so "a cat is a cat" returns here, while "a cat is a small cat" goes on to the next test.
        if (string.Equals(subjSurface, compSurface, StringComparison.Ordinal) &&
            ContentTokenCount(complement, lang) <= 1)
            return true;

        var normalSubject = ContentSurface(subject, lang);
        var potential = ContentSurface(complement, lang);
        // The complement's content words must end with the subject's, on a word boundary. "small
        // cat" matches "cat" because the character before the suffix is a space, while "bobcat"
        // does not.
        if (normalSubject.Length > 0 &&
            potential.Length > normalSubject.Length &&
            potential.EndsWith(normalSubject, StringComparison.Ordinal) &&
            potential[^(normalSubject.Length + 1)] == ' ')
            return true;

        if (ComplementRestatesSubject(subject, subjSurface, complement, lang))
            return true;

        // At this point both arguments are already single singular head words, so the stem test
        // compares two words.
        return IsNameStemAttr(subjSurface, compSurface, lang);
    }

    private static int ContentTokenCount(string surface, ILanguage lang)
        => ContentTokens(surface, lang).Count;

    /// <summary>
    /// Content words are joined with single spaces, which lets the suffix test above find
    /// whole-word endings.
    /// </summary>
    private static string ContentSurface(string surface, ILanguage lang)
        => string.Join(' ', ContentTokens(surface, lang));

    public static bool IsNameStemAttr(string subject, string attr, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(attr);
        ArgumentNullException.ThrowIfNull(lang);
        // Both sides are reduced to a lower-case singular head. Each head must have at least four
        // letters, and the adjective must be strictly longer, share the noun's stem and end in a
        // relational suffix. For example, "nation" and "national" match through the prefix and the
        // "al" ending, provided singularizing leaves both words unchanged.
        var noun = lang.HeadWordOf(subject).Trim();
        var adj = lang.HeadWordOf(attr).Trim();
        var nounN = lang.SingularizeNoun(noun).ToLowerInvariant();
        var adjN = lang.SingularizeNoun(adj).ToLowerInvariant();
        if (nounN.Length < 4 || adjN.Length < 4) return false;
        if (string.Equals(nounN, adjN, StringComparison.Ordinal)) return false;
        if (adjN.Length <= nounN.Length) return false;
        if (!SharesLeadingStem(nounN, adjN))
            return false;
        return HasRelationalSuffix(adjN, nounN.Length);
    }

    public static bool ContainsTautology(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var clause in SplitSentences(text))
        {
            if (IsTautologyClause(clause, lang))
                return true;
        }
        return false;
    }

    public static bool IsTautologyClause(string clause, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(clause);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(clause)) return false;

        var words = lang.SplitWords(clause);
        if (words.Count < 2) return false;

        // A polar question such as "Is a cat an animal" is first tested without its auxiliary; if
        // that split fails or is not tautological, the copula scan below still runs.
        if (lang.IsPolarYesNoAux(words[0]) &&
            TryPolarSides(words, lang, out var polarSubject, out var polarComplement))
        {
            if (IsTautologicalPair(polarSubject, polarComplement, lang))
                return true;
        }

        // Every copula after the first word splits the clause, the copula itself belongs to
        // neither side, and only the subject loses an answer lead.
        for (var i = 1; i < words.Count; i++)
        {
            if (!lang.IsCopulaForm(words[i])) continue;
            var subject = JoinWords(words, 0, i);
            var complement = JoinWords(words, i + 1, words.Count);
            if (IsTautologicalPair(StripAnswerLead(subject), complement, lang))
                return true;
        }

        return false;
    }

    private static string NormalizeSide(string surface, ILanguage lang)
    {
        var text = surface.Trim();
        if (text.Length == 0) return string.Empty;
        text = text.TrimEnd('.', '!', '?', ',', ';', ':', '"', '\'');
        // Only the text's leading determiner is removed here; later determiners are left to the
        // function-word filter below.
        text = lang.StripLeadingDeterminer(text).Trim();
        var rawWords = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (rawWords.Length == 0) return string.Empty;

        var content = new List<string>(rawWords.Length);
        foreach (var raw in rawWords)
        {
            var w = raw.ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            if (w.Length == 0) continue;
            if (lang.ModalForceOf(w) != ModalForce.None) continue;
            if (lang.IsTaxonomicHedge(w)) continue;
            if (lang.IsFunctionWord(w)) continue;
            content.Add(w);
        }
        if (content.Count == 0) return string.Empty;

        // If the language finds no head word in the content words, the last content word is used
        // instead.
        var headWord = lang.HeadWordOf(string.Join(' ', content)).Trim().ToLowerInvariant();
        if (headWord.Length == 0)
            headWord = content[^1];
        return lang.SingularizeNoun(headWord).ToLowerInvariant();
    }

    private static bool ComplementRestatesSubject(string subject, string subjNorm, string complement, ILanguage lang)
    {
        var compRaw = complement.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // This test applies only to complements of at least two words that contain a taxonomic
        // hedge; a complement without a hedge returns false.
        if (compRaw.Length < 2) return false;

        var hasHedge = false;
        foreach (var raw in compRaw)
        {
            var w = raw.ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            if (w.Length > 0 && lang.IsTaxonomicHedge(w)) { hasHedge = true; break; }
        }
        if (!hasHedge) return false;

        var subjContent = ContentTokens(subject, lang);
        // A one-word subject is compared by its normalized head, a longer one by its joined
        // content words.
        var subjSurface = subjContent.Count == 1
            ? subjNorm
            : string.Join(' ', subjContent);
        if (subjSurface.Length == 0)
            subjSurface = subjNorm;

        var compContent = new List<string>();
        foreach (var raw in compRaw)
        {
            var w = raw.ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            if (w.Length == 0) continue;
            if (lang.IsFunctionWord(w)) continue;
            if (lang.IsTaxonomicHedge(w)) continue;
            if (lang.ModalForceOf(w) != ModalForce.None) continue;
            compContent.Add(lang.SingularizeNoun(w).ToLowerInvariant());
        }
        if (compContent.Count == 0) return false;

        // There are three ways to match. First, the complement's content equals the subject's.
        // Second, a single complement word equals the subject head. Third, the complement's last
        // content word equals the subject head. The second and third apply only to subjects with
        // at most one content word. For example, complement content ["small", "cat"] against the
        // subject "a cat" matches by the third rule.
        return string.Equals(string.Join(' ', compContent), subjSurface, StringComparison.Ordinal) ||
               (compContent.Count == 1 &&
                string.Equals(compContent[0], subjNorm, StringComparison.Ordinal) &&
                subjContent.Count <= 1) ||
               (string.Equals(compContent[^1], subjNorm, StringComparison.Ordinal) &&
                !(subjContent.Count > 1));
    }

    private static List<string> ContentTokens(string surface, ILanguage lang)
    {
        // Like NormalizeSide, but every content word is kept, singularized and lower-cased, rather
        // than one head word.
        var text = surface.Trim().TrimEnd('.', '!', '?', ',', ';', ':', '"', '\'');
        text = lang.StripLeadingDeterminer(text).Trim();
        var raw = text.Length == 0
            ? []
            : text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var content = new List<string>();
        foreach (var token in raw)
        {
            var w = token.ToLowerInvariant().TrimEnd('.', ',', ';', ':');
            if (w.Length == 0) continue;
            if (lang.ModalForceOf(w) != ModalForce.None) continue;
            if (lang.IsTaxonomicHedge(w)) continue;
            if (lang.IsFunctionWord(w)) continue;
            content.Add(lang.SingularizeNoun(w).ToLowerInvariant());
        }
        return content;
    }

    /// <summary>
    /// True when noun and adjective share an onset long enough to read as the same stem.
    /// A final vowel on a longer noun is dropped before matching.
    /// </summary>
    private static bool SharesLeadingStem(string noun, string adj)
    {
        if (noun.Length < 4 || adj.Length < noun.Length) return false;
        // Whole-noun prefix containment is tried first. If that fails, a noun of five or more
        // letters ending in a vowel or "y" drops its final letter. For example, "volcano" becomes
        // "volcan", which is a prefix of "volcanic".
        if (adj.StartsWith(noun, StringComparison.Ordinal)) return true;

        var nounStem = noun;
        if (nounStem.Length >= 5 && IsVowel(nounStem[^1]))
            nounStem = nounStem[..^1];
        if (adj.StartsWith(nounStem, StringComparison.Ordinal) && nounStem.Length >= 4)
            return true;

        // As a last resort, the first four letters must match. When both words have six or more
        // letters, the fifth letter must match too, because end is capped at 5 and the loop checks
        // only index 4.
        for (var i = 0; i < 4; i++)
        {
            if (noun[i] != adj[i])
                return false;
        }
        if (noun.Length >= 6 && adj.Length >= 6)
        {
            var end = Math.Min(noun.Length - 1, 5);
            for (var i = 4; i < end; i++)
            {
                if (noun[i] != adj[i])
                    return false;
            }
        }
        return true;
    }

    private static bool IsVowel(char c) => c is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';

    private static bool HasRelationalSuffix(string adj, int stemLen)
    {
        // The adjective must be longer than the stem. The accepted endings include the bare "y",
        // "ed" and "ing" as well as the usual relational forms.
        if (adj.Length <= stemLen) return false;
        return adj.EndsWith("al", StringComparison.Ordinal) ||
               adj.EndsWith("ial", StringComparison.Ordinal) ||
               adj.EndsWith("ual", StringComparison.Ordinal) ||
               adj.EndsWith("ic", StringComparison.Ordinal) ||
               adj.EndsWith("ical", StringComparison.Ordinal) ||
               adj.EndsWith("ous", StringComparison.Ordinal) ||
               adj.EndsWith("ious", StringComparison.Ordinal) ||
               adj.EndsWith("ive", StringComparison.Ordinal) ||
               adj.EndsWith("ary", StringComparison.Ordinal) ||
               adj.EndsWith("ory", StringComparison.Ordinal) ||
               adj.EndsWith("an", StringComparison.Ordinal) ||
               adj.EndsWith("ian", StringComparison.Ordinal) ||
               adj.EndsWith("ish", StringComparison.Ordinal) ||
               adj.EndsWith("y", StringComparison.Ordinal) ||
               adj.EndsWith("ed", StringComparison.Ordinal) ||
               adj.EndsWith("ing", StringComparison.Ordinal);
    }

    private static bool TryPolarSides(
        IReadOnlyList<string> words,
        ILanguage lang,
        out string subject,
        out string complement)
    {
        subject = string.Empty;
        complement = string.Empty;
        // The auxiliary is dropped first, and a body of fewer than two words cannot be split.
        var body = new List<string>(words.Count - 1);
        for (var i = 1; i < words.Count; i++) body.Add(words[i]);
        if (body.Count < 2) return false;

        for (var i = 0; i < body.Count; i++)
        {
            var word = body[i].ToLowerInvariant();
            // The body is split at the first "a" or "an" that is neither first nor last. In "a cat
            // an animal", the leading "a" is skipped, so the subject is "a cat" and the complement
            // is "animal". Modal words are removed from the subject only.
            if (word is "a" or "an" && i != 0 && i + 1 < body.Count)
            {
                subject = JoinWords(body, 0, i);
                complement = JoinWords(body, i + 1, body.Count);
                subject = StripModalAdverbs(subject, lang);
                return subject.Length > 0 && complement.Length > 0;
            }
        }

        if (body.Count >= 2)
        {
            // With no usable article, the last word alone becomes the complement; "Is ice cold"
            // gives subject "ice" and complement "cold".
            complement = body[^1];
            subject = JoinWords(body, 0, body.Count - 1);
            subject = StripModalAdverbs(subject, lang);
            return subject.Length > 0 && complement.Length > 0;
        }
        return false;
    }

    private static string StripModalAdverbs(string surface, ILanguage lang)
    {
        var parts = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>(parts.Length);
        foreach (var raw in parts)
        {
            // Each word is tested as written, without case folding or punctuation trimming.
            if (lang.ModalForceOf(raw) == ModalForce.None)
                kept.Add(raw);
        }
        return string.Join(' ', kept);
    }

    private static string StripAnswerLead(string surface)
    {
        var text = surface.Trim();
        var emDash = text.IndexOf('—');
        if (emDash < 0) emDash = text.IndexOf('-');
        if (emDash >= 0 && emDash < 12)
        {
            var head = text[..emDash].Trim().ToLowerInvariant();
            // This lead list has four entries, so "probably —" and "possibly —" stay in the
            // subject here, unlike in the other fluency gates.
            if (head is "yes" or "no" or "usually" or "not necessarily")
                return text[(emDash + 1)..].Trim();
        }
        return text;
    }

    private static string JoinWords(IReadOnlyList<string> words, int start, int end)
    {
        if (start >= end) return string.Empty;
        return string.Join(' ', words.Skip(start).Take(end - start));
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
