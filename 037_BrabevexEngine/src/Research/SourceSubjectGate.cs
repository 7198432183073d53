namespace Brabevex.Engine.Research;

using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

/// <summary>
/// The <b>stand-for gate</b>: whether a fetched source is <i>about the
/// acquisition's topic at all</i>, or nearest-neighbored into something else
/// entirely. A page that merely textually overlaps the topic ("$" &rarr; a
/// page about some other sign) must not be learned as the topic.
/// </summary>
public static class SourceSubjectGate
{
    /// <summary>
    /// True when <paramref name="pageSubject"/> (the fetched page's subject or
    /// title) names the same thing the <paramref name="topic"/> does.
    ///
    /// Falls open (returns true) when the topic or the page subject is blank
    /// or yields no words. An exact case-insensitive match is accepted. A
    /// multi-word topic that is not an exact match is rejected. Otherwise the
    /// page subject's head (its last word) must equal the single-word topic;
    /// a capitalized head in a multi-word subject (where the language marks
    /// proper nouns by capitals), a proper-noun modifier, or a preposition
    /// before the head means a DIFFERENT entity ("Science" ≠ "School of
    /// Science").
    /// </summary>
    public static bool IsAboutTopic(string topic, string? pageSubject, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(language);
        var t = Normalize(topic);
        var s = Normalize(pageSubject);
        if (t.Length == 0 || s.Length == 0)
        {
            // Blank input falls open: without a topic or a subject nothing can be compared, so the
            // page is not rejected.
            return true;
        }
        // Raw ident equality — no lexical grammar needed; decisive.
        if (string.Equals(t, s, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var topicWords = language.SplitWords(t);
        var subjectWords = language.SplitWords(s);
        if (topicWords.Count == 0 || subjectWords.Count == 0)
        {
            return true;
        }
        if (topicWords.Count > 1)
        {
            // A multi-word topic only passes on an exact match above; "New York" against "New York
            // City" is rejected.
            return false;
        }
        // Head = the conceptual pivot: the LAST word of the page subject.
        var head = subjectWords[subjectWords.Count - 1];
        // The head must equal the topic itself: "Sciences" or "Science fiction" against "Science"
        // is rejected.
        if (!string.Equals(head, topicWords[0], StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // In a multi-word subject a capitalized head marks a name: "School of Science" fails here
        // even before the preposition check. A single capitalized word like "Science" passes.
        if (language.CapitalMarksProperNoun && subjectWords.Count > 1 && char.IsUpper(head[0]))
        {
            return false;
        }
        for (var i = 0; i < subjectWords.Count - 1; i++)
        {
            if (IsProperModifier(subjectWords[i], language))
            {
                return false;
            }
            // A preposition anywhere before the head means the subject names something the topic
            // only modifies.
            if (language.Classify(subjectWords[i].ToLowerInvariant()) == OpClass.Prep)
            {
                return false;
            }
        }
        return true;
    }

    static bool IsProperModifier(string word, ILanguage language) =>
        language.Classify(word.ToLowerInvariant()) == OpClass.ProperNoun;

    static string Normalize(string? s) => (s ?? string.Empty).Trim();
}
