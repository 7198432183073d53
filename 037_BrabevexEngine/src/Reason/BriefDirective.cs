/*
 * Supports a brief-answer mode. BriefDirective.Apply strips a trailing /brief from the prompt and
 * switches the session to BriefMode, and BriefExtractor.Narrow later cuts the prose answer down to
 * the span the question asks for. Narrow classifies the prompt by its opening words as a when,
 * where, quantity or who question. It ranks the answer's sentences by how well they match the
 * question's subject, relation verb and content words, then hands the ranked list to the matching
 * extractor. A typed question whose extractor finds nothing yields "unknown"; any other question
 * gets the sentence with the most overlap with the prompt. This half of the partial class holds
 * query analysis and ranking; the extractors form its other half.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Session-set folds (artifact 2026-07-06 Fold 4).
/// </summary>
public static class BriefDirective
{
    public const string Suffix = "/brief";

    /// <summary>
    /// Strips a trailing <c>/brief</c> token and sets
    /// <see cref="Session.BriefMode"/>. Case-insensitive; path-like
    /// <c>/briefing</c> is not stripped.
    /// </summary>
    public static string Apply(Session session, string prompt)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);

        // Trailing whitespace is trimmed before matching, so "x /brief  " still matches. When
        // there is no suffix, the original prompt is returned with its whitespace intact.
        var trimmed = prompt.TrimEnd();
        if (!trimmed.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
        {
            return prompt;
        }

        session.BriefMode = true;
        // For example, "capital of France /BRIEF" returns "capital of France" and leaves BriefMode
        // true, since the match ignores case.
        return trimmed[..^Suffix.Length].TrimEnd();
    }
}

/// <summary>
/// Fold 4 — identify&amp;extract inside the ground window. Used only when
/// <see cref="Session.BriefMode"/> is true; normal answers stay prose.
/// </summary>
public static partial class BriefExtractor
{
    public static string Narrow(string prose, string prompt, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(prose);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);

        var proseLower = prose.ToLowerInvariant();
        // Prose that reads as a no-answer is collapsed to "unknown" rather than mining a span out
        // of the decline wording. Lowercasing makes these phrase checks case-insensitive.
        if (proseLower.Contains("could not find") ||
            proseLower.Contains("i don't have anything") ||
            proseLower.Contains("still researching"))
        {
            return "unknown";
        }

        var promptLower = prompt.Trim().ToLowerInvariant();
        // Stripping trailing terminators turns "when was it built?" into "when was it built", so
        // starter checks and token splitting see bare words.
        foreach (var t in language.SentenceTerminatorChars)
        {
            promptLower = promptLower.TrimEnd(t);
        }
        promptLower = promptLower.Trim();

        var sentences = language.SplitSentences(prose);
        if (sentences.Count == 0)
        {
            return "unknown";
        }

        // ParseQuestion may return null; the subject is then null and ranking treats it as having
        // no subject tokens.
        var subjectSurface = language.ParseQuestion(prompt)?.SubjectSurface.ToLowerInvariant();
        var relationVerb = ExtractRelationVerb(promptLower, language);
        var ranked = RankSentences(sentences, subjectSurface, relationVerb, promptLower, language);

        // Question types are tested in a fixed order (when, where, quantity, who), and the first
        // starter that matches decides the extractor.
        if (StartsWithAny(promptLower, language.WhenQuestionStarters))
        {
            return ExtractWhen(ranked, relationVerb, language) ?? "unknown";
        }

        if (StartsWithAny(promptLower, language.WhereQuestionStarters))
        {
            return ExtractWhere(ranked, language) ?? "unknown";
        }

        if (StartsWithAny(promptLower, language.QuantityQuestionStarters))
        {
            return ExtractQuantity(ranked, language) ?? "unknown";
        }

        if (StartsWithAny(promptLower, language.WhoQuestionStarters))
        {
            return ExtractWho(ranked, language) ?? "unknown";
        }

        return BestOverlapSentence(ranked, promptLower, language);
    }

    // --- query analysis ---------------------------------------------------

    private static string? ExtractRelationVerb(string promptLower, ILanguage language)
    {
        // Auxiliaries, modals and copulas count as helpers, so the relation verb is the main verb
        // after them.
        static bool IsAux(string t, ILanguage l) =>
            l.IsPolarYesNoAux(t) || l.IsModalAux(t) || l.CopulaVerbs.Contains(t);

        var tokens = promptLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return null;
        }

        // Token 0 is skipped as the question word, then any run of auxiliaries. The first later
        // token that Classify marks as Verb or VerbOrNoun, or that is a past participle, is
        // returned. For "when was the bridge opened", scanning starts at "the".
        var start = 1;
        while (start < tokens.Length && IsAux(tokens[start], language))
        {
            start++;
        }

        for (var i = start; i < tokens.Length; i++)
        {
            var cls = language.Classify(tokens[i]);
            if (cls is OpClass.Verb or OpClass.VerbOrNoun || language.IsPastParticiple(tokens[i]))
            {
                return tokens[i];
            }
        }

        return null;
    }

    private static IReadOnlyList<string> RankSentences(
        IReadOnlyList<string> sentences,
        string? subject,
        string? relationVerb,
        string promptLower,
        ILanguage language)
    {
        var verbForms = relationVerb is null
            ? Array.Empty<string>()
            : language.VerbMatchForms(relationVerb);
        // Subject words are reduced to letters and digits, and those under three characters are
        // dropped.
        var subjectTokens = (subject ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(AlnumOnly)
            .Where(w => w.Length >= 3)
            .ToList();

        var whWords = language.WhInterrogativeWords;
        var subjSet = subjectTokens.ToHashSet(StringComparer.Ordinal);
        // Content words must have at least four characters and must not be wh-words or subject
        // words, so the subject is not counted twice.
        var contentTokens = promptLower.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(AlnumOnly)
            .Where(w => w.Length >= 4 && !whWords.Contains(w) && !subjSet.Contains(w))
            .ToList();

        // An empty seed never covers, so a question without a subject can't earn the subject
        // bonus.
        static bool Covers(string textLower, IReadOnlyList<string> seed)
        {
            if (seed.Count == 0)
            {
                return false;
            }

            return seed.All(t => textLower.Contains(t, StringComparison.Ordinal));
        }

        // ThenBy on the original index keeps the source order among equal scores.
        return sentences
            .Select((s, i) =>
            {
                var lo = s.ToLowerInvariant();
                // The weights are 100 for containing every subject word, 30 for a whole-word verb
                // form, and 1 per content word. For example, subject + verb + 2 words scores 132,
                // beating verb + 5 words at 35.
                var score =
                    (Covers(lo, subjectTokens) ? 100 : 0) +
                    (verbForms.Any(f => ContainsWholeWord(lo, f)) ? 30 : 0) +
                    contentTokens.Count(t => lo.Contains(t, StringComparison.Ordinal));
                return (score, i, sentence: s);
            })
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.i)
            .Select(x => x.sentence)
            .ToList();
    }

    private static string AlnumOnly(string w) => new(w.Where(char.IsLetterOrDigit).ToArray());

    private static bool ContainsWholeWord(string textLower, string word)
    {
        var idx = 0;
        while (true)
        {
            idx = textLower.IndexOf(word, idx, StringComparison.Ordinal);
            if (idx < 0)
            {
                return false;
            }

            // Any non-letter, including a digit, counts as a boundary, so "opened" is not matched
            // inside "reopened". Moving idx forward by one retries later occurrences.
            var boundaryBefore = idx == 0 || !char.IsLetter(textLower[idx - 1]);
            var end = idx + word.Length;
            var boundaryAfter = end >= textLower.Length || !char.IsLetter(textLower[end]);
            if (boundaryBefore && boundaryAfter)
            {
                return true;
            }

            idx++;
        }
    }

    private static bool StartsWithAny(string s, IReadOnlyList<string> starters)
    {
        foreach (var starter in starters)
        {
            // A starter must be the whole prompt or be followed by a space, so "where" does not
            // match "whereas".
            if (s == starter || s.StartsWith(starter + " ", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
