using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Concepts;

/// <summary>
/// A typed hint about a term that appears inside an answer: the term as it
/// appears there and a short summary of it.
/// </summary>
public sealed record ConceptHint(
    /// <summary>The term as it appears in the answer (preserves source case).</summary>
    string Term,
    /// <summary>
    /// Short plain-English hint. Empty when no definition is available — the
    /// hint still exists so a chat user can see WHICH term is the unknown one.
    /// </summary>
    string Summary);

/// <summary>
/// Look for the resolved subject (a headword, or the trailing word of a
/// multi-word headword) inside an answer string and yield a
/// <see cref="ConceptHint"/> for the mention found.
/// </summary>
public static class ConceptAnnotator
{
    /// <summary>
    /// Annotate the mention of <paramref name="headword"/> in <paramref name="answer"/>.
    /// Returns at most one hint; empty when the answer doesn't mention the subject.
    /// The scanner never throws on degenerate inputs (empty answer, empty headword).
    /// </summary>
    public static IReadOnlyList<ConceptHint> Annotate(
        ILanguage language,
        string answer,
        string headword,
        Func<string, string>? define = null)
    {
        ArgumentNullException.ThrowIfNull(language);

        // Blank input yields an empty list instead of throwing. Only a null language throws.
        if (string.IsNullOrWhiteSpace(answer) || string.IsNullOrWhiteSpace(headword))
            return Array.Empty<ConceptHint>();

        var subjectMention = FindSubjectMention(language, answer, headword);
        if (subjectMention is null) return Array.Empty<ConceptHint>();

        var normalizedHeadword = Normalize(headword);
        // Define receives the trimmed, lowercased headword, but the hint keeps the answer's own
        // spelling. A null or missing definition gives an empty summary.
        var summary = define?.Invoke(normalizedHeadword)?.Trim() ?? string.Empty;
        return [new ConceptHint(subjectMention, summary)];
    }

    /// <summary>Compatibility overload while callers migrate to the language-aware path.</summary>
    public static IReadOnlyList<ConceptHint> Annotate(
        Compare.SubjectGather.Context ctx,
        ILanguage language,
        string answer,
        string headword,
        Func<string, string> define,
        int minHits = 0)
        => Annotate(language, answer, headword, define);

    /// <summary>
    /// Return the answer's spelling of the resolved subject. For a multi-word
    /// headword the trailing word is also tried; longer candidates are matched
    /// first, as whole words and case-insensitively.
    /// </summary>
    private static string? FindSubjectMention(ILanguage language, string answer, string headword)
    {
        var subject = TrimEdges(headword);
        // Subjects under two characters after trimming are ignored, to avoid matching stray
        // letters.
        if (subject.Length < 2) return null;

        // A headword may be terminal ("United States") or the trailing words
        // of a longer mention ("The Great Barrier Reef" for reef).
        var candidates = new List<string> { subject };
        var words = language.SplitWords(subject).Select(TrimEdges).Where(p => p.Length > 0).ToList();
        if (words.Count >= 2)
        {
            var trailing = words[^1];
            // A trailing word shorter than three characters is not tried on its own, so "Type A"
            // never matches a bare "A".
            if (trailing.Length >= 3) candidates.Add(trailing);
        }

        // Putting longer candidates first means the full headword wins over its trailing word when
        // both appear. Distinct drops a trailing word that equals the whole subject except for
        // case.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase)
                                   .OrderByDescending(c => c.Length))
        {
            // The candidate is escaped so punctuation in a headword matches literally. Word
            // boundaries stop "reef" from matching inside "reefs".
            var match = System.Text.RegularExpressions.Regex.Match(
                answer,
                "\\b" + System.Text.RegularExpressions.Regex.Escape(candidate) + "\\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (match.Success) return match.Value;
        }
        return null;
    }

    private static string Normalize(string s) => TrimEdges(s).ToLowerInvariant();

    private static string TrimEdges(string s)
    {
        // Surrounding punctuation and quotes are removed first, so that a possessive ending can
        // then be found at the true end.
        var x = s.Trim().Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']', '“', '”', '‘', '’');
        // Only a final "'s" or "’s" is removed. "Paris's" becomes "Paris", while "Paris'" has its
        // quote trimmed above.
        if (x.EndsWith("'s", StringComparison.Ordinal) || x.EndsWith("’s", StringComparison.Ordinal))
            x = x[..^2];
        return x.Trim();
    }
}
