/*
 * Checks that a copula agrees in number with the words before it. Each sentence loses a short
 * answer lead, and for every copula after the first word, all words before it are treated as the
 * subject. The language object says whether the copula is plural. SubjectLooksPlural guesses
 * whether the subject is plural from an "and" or from the form of its last word. Any mismatch in
 * any sentence makes the text fail.
 */
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Compose.Fluency;

/// <summary>Def. C2.6 — copula agreement (singular/plural) from language grammar rules.</summary>
public static class SubjectVerbGate
{
    public static bool Disagrees(string subject, string copula, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(copula);
        ArgumentNullException.ThrowIfNull(lang);
        var c = copula.Trim().ToLowerInvariant();
        // A blank verb or a word the language does not know as a copula never counts as a
        // disagreement.
        if (c.Length == 0) return false;
        if (!lang.IsCopulaForm(c)) return false;
        var wantsPlural = lang.IsPluralCopula(c);
        var subjectPlural = SubjectLooksPlural(subject, lang);
        // Agreement holds when both sides are plural or both are singular; "cats" with a plural
        // copula passes, "cat" with it fails.
        return subjectPlural != wantsPlural;
    }

    /// <summary>
    /// True when an S-C-P clause disagrees — copula vs item and vs plural universal predicate.
    /// </summary>
    public static bool HasAgreementError(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var clause in SplitSentences(text))
        {
            if (HasAgreementErrorClause(clause, lang))
                return true;
        }
        return false;
    }

    public static bool HasAgreementErrorClause(string clause, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(clause);
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(clause)) return false;

        var words = lang.SplitWords(StripAnswerLead(clause));
        if (words.Count < 2) return false;

        // The loop starts at 1 so every subject has at least one word; a later copula is judged
        // against the whole prefix, including any earlier copula.
        for (var i = 1; i < words.Count; i++)
        {
            if (!lang.IsCopulaForm(words[i])) continue;
            var subject = JoinWords(words, 0, i);
            if (subject.Length == 0) continue;
            if (Disagrees(subject, words[i], lang)) return true;
        }

        return false;
    }

    private static bool SubjectLooksPlural(string subject, ILanguage lang)
    {
        var trimmed = subject.Trim().TrimEnd('.', '!', '?', ',', ';', ':');
        if (trimmed.Length == 0) return false;
        var del = ' ';
        var split = trimmed.Split(del, StringSplitOptions.RemoveEmptyEntries);
        if (split.Length == 0) return false;

        var headStart = 0;
        // Only the first word is checked as a determiner; a subject that is nothing but a
        // determiner counts as singular.
        if (lang.IsIndefiniteArticle(split[0]) ||
            string.Equals(split[0], lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase) ||
            lang.IsSecondaryDeterminer(split[0]))
            headStart = 1;
        if (headStart >= split.Length) return false;

        var tail = split[^1].ToLowerInvariant();
        for (var i = headStart; i < split.Length; i++)
        {
            // Any "and" after the determiner makes the subject plural, as in "salt and pepper".
            if (string.Equals(split[i], "and", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // If singularizing changes the last word, as "dogs" to "dog" would, the subject is plural.
        var singular = lang.SingularizeNoun(tail);
        if (!string.Equals(tail, singular, StringComparison.OrdinalIgnoreCase))
            return true;

        // A last word of five or more letters ending in "ns", other than one ending in "tions",
        // also counts as plural even when singularizing leaves it unchanged.
        if (tail.Length >= 5 &&
            tail.EndsWith("ns", StringComparison.Ordinal) &&
            !tail.EndsWith("ness", StringComparison.Ordinal) &&
            !tail.EndsWith("tions", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    private static string StripAnswerLead(string surface)
    {
        // The lead is removed only when a dash within the first 12 characters follows one of the
        // listed answer words; otherwise the trimmed text is returned.
        var text = surface.Trim();
        var emDash = text.IndexOf('—');
        if (emDash < 0) emDash = text.IndexOf('-');
        if (emDash >= 0 && emDash < 12)
        {
            var head = text[..emDash].Trim().ToLowerInvariant();
            if (head is "yes" or "no" or "usually" or "not necessarily" or "probably" or "possibly")
                return text[(emDash + 1)..].Trim();
        }
        return text;
    }

    private static string JoinWords(IReadOnlyList<string> words, int start, int end)
    {
        // The half-open range [start, end) is joined with single spaces; an empty range gives the
        // empty string.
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
