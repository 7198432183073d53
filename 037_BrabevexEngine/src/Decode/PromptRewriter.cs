using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Prompt-rewriting helpers used by the REPL to manage session continuity.
///
/// <para>
/// Three rewrites are implemented:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Bare-continuation expansion</b>: when the prompt is a
///       per-language continuation phrase with no subject of its own,
///       rewrite to the query
///       <c>"what is &lt;session.LastResolvedSubject&gt;?"</c>.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Anaphoric subject substitution</b>: when the prompt's subject
///       NP starts with an anaphoric word (per-language data list) and
///       the session has an entity in focus, replace the trigger word
///       with the focused entity's surface, preserving any remaining
///       subject words.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Polar anaphor replacement</b>: for yes/no prompts led by a
///       polar auxiliary, replace the anaphoric pronoun with the
///       focused entity's surface.
///     </description>
///   </item>
/// </list>
/// </summary>
public static class PromptRewriter
{
    /// <summary>
    /// Rewrite the prompt per session state for REPL use. Returns the
    /// prompt unchanged when no rewriting applies (no session entity,
    /// no anaphor, not a continuation phrase, etc.).
    /// </summary>
    public static string RewriteWithSession(string prompt, Session session, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(language);

        var trimmed = prompt.Trim();
        // Lowercased and terminator-stripped so "Tell me more?" matches a listed continuation
        // phrase regardless of case or final punctuation.
        var core = language.TrimSentenceTerminators(trimmed).ToLowerInvariant();

        // Continuation expansion runs first.
        foreach (var phrase in language.ContinuationPhrases)
        {
            // Exact whole-prompt match only; a continuation phrase embedded in a longer prompt
            // does not trigger expansion.
            if (!string.Equals(phrase, core, StringComparison.OrdinalIgnoreCase))
                continue;
            var subject = session.LastResolvedSubject;
            // With no subject in focus the loop stops and falls through; the next check then
            // returns the prompt unchanged.
            if (subject is null || subject.Length == 0) break;
            // The rewritten query is always this fixed English wording, whatever the language
            // argument.
            return "what is " + subject + "?";
        }

        // Detect session entity in focus.
        var lastSubject = session.LastResolvedSubject;
        // Both anaphora paths need a focused entity, so without one the original, untrimmed prompt
        // is returned.
        if (lastSubject is null || lastSubject.Length == 0) return prompt;

        // Subject-anaphora path: when the prompt's subject NP starts
        // with an anaphoric word, substitute the session entity.
        var shape = language.ParseQuestion(prompt);
        // Parsing the original prompt, not core, keeps offsets consistent with the FindPhrase call
        // below.
        if (shape is not null)
        {
            var subjectFirstWord = shape.SubjectSurface
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? string.Empty;

            if (IsAnaphoricSubject(language, subjectFirstWord))
            {
                // Located in the original prompt so before and after keep the user's casing and
                // punctuation.
                var subjectPhrase = BeamHelpers.FindPhrase(prompt, shape.SubjectSurface);
                if (subjectPhrase is { } sp)
                {
                    // TrimEnd on before and Trim on after let the interpolations below insert
                    // exactly one space on each side.
                    var before = prompt[..sp.Index].TrimEnd();
                    var after = prompt[(sp.Index + sp.Length)..].Trim();
                    // Example: subject "it cat" with focus "python" gives "python cat"; a
                    // single-word subject gives just "python".
                    var subjectWordCount = shape.SubjectSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    // Replace first subject word with session subject;
                    // preserve remaining subject words.
                    var newSubject = subjectWordCount > 1
                        ? lastSubject + " " + string.Join(' ', shape.SubjectSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
                        : lastSubject;

                    if (after.Length == 0)
                    {
                        // When the subject closed the prompt, its trailing "?" is restored; other
                        // terminators are dropped.
                        var terminator = prompt.TrimEnd().EndsWith('?') ? "?" : "";
                        return $"{before} {newSubject}{terminator}";
                    }
                    return $"{before} {newSubject} {after}";
                }
            }
        }

        // Polar-yes/no anaphoric-pronoun-replace path: rewrite
        // 「do/does/did/is/are/was/were <pron> <verb>...?」 by replacing
        // the anaphor with the session subject.
        return RewritePolarAnaphor(prompt, lastSubject, language) ?? prompt;
    }

    /// <summary>
    /// Case-insensitive membership test against the language's anaphor list.
    /// </summary>
    private static bool IsAnaphoricSubject(ILanguage language, string word)
    {
        foreach (var w in language.AnaphoricSubjects)
        {
            if (string.Equals(w, word, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Polar-yes/no anaphoric-pronoun-replace. For prompts of the shape
    /// <c>&lt;polar aux&gt; &lt;pron&gt; &lt;verb...&gt;?</c> where
    /// <c>&lt;pron&gt;</c> is in <see cref="ILanguage.IsAnaphoricThirdPersonPron"/>,
    /// replaces the pronoun with <paramref name="surface"/>.
    ///
    /// <para>
    /// Returns <c>null</c> when the prompt doesn't match this shape
    /// (e.g., no leading polar aux, no anaphoric token in subject
    /// position, or subject is not pronoun).
    /// </para>
    ///
    /// <para>
    /// Example: prompt <c>"Does she hold cats?"</c> with session
    /// entity "python". The continuation-phrase path doesn't match,
    /// and the subject-anaphora path doesn't match either (prompt is
    /// yes/no, not wh-shape). Without this rewrite the literal "she"
    /// would be routed as the subject surface.
    /// </para>
    /// </summary>
    private static string? RewritePolarAnaphor(string prompt, string surface, ILanguage language)
    {
        // Splitting on single spaces means tabs or other whitespace stay inside tokens.
        var tokens = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Needs at least aux, pronoun and one more word, e.g. "does she hold".
        if (tokens.Length < 3) return null;

        // First token must be a polar-yes/no auxiliary.
        var first = tokens[0].TrimEnd('?', '!', '.').ToLowerInvariant();
        if (!language.IsPolarYesNoAux(first)) return null;

        // Scan tokens[1..] for the first anaphoric token in subject
        // position and rewrite it.
        for (int i = 1; i < tokens.Length; i++)
        {
            // Only trailing ? ! . are stripped; a comma or quote stays attached and the word fails
            // the pronoun check.
            var word = tokens[i].TrimEnd('?', '!', '.');
            if (!language.IsAnaphoricThirdPersonPron(word.ToLowerInvariant()))
            {
                // Determiners ("the", "a", "an") are skipped; anything
                // else breaks the pattern.
                if (!word.Equals("a", StringComparison.OrdinalIgnoreCase)
                    && !word.Equals("an", StringComparison.OrdinalIgnoreCase)
                    && !word.Equals("the", StringComparison.OrdinalIgnoreCase)) return null;
                continue;
            }

            // Replace anaphor with surface. Preserve any punctuation
            // the pronoun carried.
            var rewritten = new List<string>(tokens.Length);
            for (int k = 0; k < i; k++) rewritten.Add(tokens[k]);
            // Reconstruct the anaphor slot with its trailing punct.
            var trailingPunct = tokens[i].Length > word.Length ? tokens[i].Substring(word.Length) : "";
            rewritten.Add(surface + trailingPunct);
            for (int k = i + 1; k < tokens.Length; k++) rewritten.Add(tokens[k]);

            // Rejoining with single spaces collapses any repeated spacing from the original
            // prompt.
            return string.Join(' ', rewritten);
        }

        return null; // no anaphoric token found — leave prompt alone
    }
}
