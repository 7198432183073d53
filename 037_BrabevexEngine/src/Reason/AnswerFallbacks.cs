using System.Globalization;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Deterministic no-answer copy. Research intent keeps the Siri-style line;
/// research-disabled uses learn-by-building framing.
/// </summary>
public static class AnswerFallbacks
{
    /// <summary>Research enabled — nothing found on the web.</summary>
    public const string NoAnswerFallback =
        "Despite looking in various places around the web, I could not find an answer to your question.";

    /// <summary>Research disabled — learn-by-building hint, no Siri copy.</summary>
    public const string NoAnswerNoResearchFallback =
        "I don't know enough to answer that yet. With research enabled I could try to learn it.";

    /// <summary>
    /// Standard no-answer decline from the session's research policy.
    /// Siri-style copy when research is on; gap-disclosure otherwise.
    /// </summary>
    public static string FallbackFor(bool researchEnabled)
    {
        return researchEnabled ? NoAnswerFallback : NoAnswerNoResearchFallback;
    }

    /// <summary>
    /// Named-need decline when the last understood intent names a topic and
    /// a missing facet (<see cref="UnderstoodIntent.UnmetNeed"/>). Falls back to
    /// <see cref="SituatedFallback"/> otherwise.
    /// </summary>
    public static string DeclineFor(ILanguage language, Session session, string baseFallback)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(baseFallback);

        var understood = session.LastUnderstoodIntent;
        // All of topic, unmet need and template must be non-empty, and generic "facts about" needs
        // are excluded, or the named decline would read empty or vague.
        if (understood is not null
            && understood.Topic.Length > 0
            && understood.UnmetNeed.Length > 0
            && language.NamedNeedDeclineTemplate.Length > 0
            && !IsGenericDescribeNeed(understood.UnmetNeed))
        {
            // Template placeholder {0} is the topic and {1} the unmet need; invariant culture
            // keeps formatting stable across locales.
            return string.Format(
                CultureInfo.InvariantCulture,
                language.NamedNeedDeclineTemplate,
                understood.Topic,
                understood.UnmetNeed);
        }

        return SituatedFallback(language, session.LastEffectivePrompt, baseFallback);
    }

    /// <summary>True for catch-all describe enrichment (<c>"facts about …"</c>).</summary>
    public static bool IsGenericDescribeNeed(string unmetNeed)
    {
        ArgumentNullException.ThrowIfNull(unmetNeed);
        return unmetNeed.StartsWith("facts about ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Situated <c>"On X: …"</c> fallback when the prompt is a copula question
    /// with a subject of at most three words.
    /// </summary>
    public static string SituatedFallback(ILanguage language, string? effectivePrompt, string baseFallback)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(baseFallback);

        if (string.IsNullOrWhiteSpace(effectivePrompt))
        {
            return baseFallback;
        }

        var q = language.ParseQuestion(effectivePrompt);
        // Only "is"/"was" questions are situated; other verbs get the bare fallback.
        if (q is null || q.Verb is not ("is" or "was"))
        {
            return baseFallback;
        }

        var subject = q.SubjectSurface;
        if (string.IsNullOrWhiteSpace(subject))
        {
            return baseFallback;
        }

        // Subjects over three words are dropped; for example "the capital of France" (4 words)
        // gives the plain fallback, "Paris" gives "On Paris: ...".
        if (subject.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3)
        {
            return baseFallback;
        }

        return "On " + subject.Trim() + ": " + baseFallback;
    }
}
