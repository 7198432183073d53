using Brabevex.Engine.Decode;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Session-scoped preference for succinct assistant answers (artifact 2026-07-10 resolution).
/// </summary>
public static class AnswerPreference
{
    /// <summary>
    /// Applies when the user's prompt IS the preference statement (e.g. "we prefer short answers").
    /// Returns true when the session preference should be set; caller still ingests the statement.
    /// </summary>
    public static bool TryRememberShortAnswers(Session session, ILanguage language, string prompt)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);

        // Returns false without touching the session, so an unrelated prompt never clears an
        // earlier preference.
        if (!language.IsPreferShortAnswersStatement(prompt))
        {
            return false;
        }

        session.PreferShortAnswers = true;
        return true;
    }

    /// <summary>
    /// Tightens decode when the user has expressed a succinct-answer preference.
    /// Single-sentence cap; assistant insights do not stack onto terse lookups.
    /// </summary>
    public static ComposerKnobs ApplyToKnobs(Session session, ComposerKnobs knobs)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(knobs);

        if (!session.PreferShortAnswers)
        {
            return knobs;
        }

        // Min keeps a smaller existing cap (such as 0) rather than raising it to 1.
        return knobs with
        {
            MaxSentences = Math.Min(knobs.MaxSentences, 1),
            Insights = false,
        };
    }
}
