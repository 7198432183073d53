using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason;

/// <summary>
/// In-session sense selection (Ambiguity Design Rule 2, remediation
/// REM-P1-003): after the engine poses a <see cref="SubjectAmbiguity"/>
/// with enumerated alternatives, the user's next turn may answer with
/// one of those senses instead of bypassing the offered choices (for
/// example: "Dog (dachshund)" after "Did you mean: Dog (canine) or
/// Dog (dachshund)?", or the parenthetical alone: "dachshund").
///
/// This path runs BEFORE <see cref="QuestionUnderstanding"/> is
/// consulted at all — the same sequencing rule as
/// <see cref="AmbiguityResolution"/>.
/// </summary>
public static class SenseRepair
{
    /// <summary>
    /// If <paramref name="session"/> has a valid
    /// <see cref="SubjectAmbiguity"/> and <paramref name="prompt"/> is
    /// a plain subject-shaped answer that matches one of the offered
    /// senses, selects that sense as the session topic and returns the
    /// follow-up prompt built from the language pack's describe
    /// template (or "what is …?" when the template is unusable).
    /// Returns null when not applicable.
    /// </summary>
    public static string? TryApply(Session session,
                                   string prompt,
                                   ILanguage language,
                                   Substrate.SensePreferenceStore? preferences,
                                   Tracer? tracer = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);

        SubjectAmbiguity? amb = session.LastAmbiguity;
        if (amb is null) return null;
        if (amb.Alternatives.Count == 0) return null;

        string? match = MatchSense(amb, prompt, language);
        if (match is null) return null;

        if (preferences is not null)
        {
            // The offered default loses three and the chosen sense gains three, so an explicit
            // choice outweighs the assumed reading. If the user picks the assumed sense itself,
            // the two calls cancel to a net zero on it.
            preferences.Reinforce(amb.Subject, amb.Assumed, -3);
            preferences.Reinforce(amb.Subject, match, 3);
        }

        session.OverrideTopic(match);
        // Cleared after a successful match so the same choice cannot be applied again on a later
        // turn. Every early return above leaves the ambiguity in place.
        session.LastAmbiguity = null;

        tracer?.Record(TraceKind.SenseRepair,
            $"sense repair: \"{amb.Subject}\" → \"{match}\"");

        // Falls back to "what is …?" when the template is blank or has no {0} slot, because
        // string.Format would drop the sense from a slotless template.
        string template = language.SenseRepairDescribeTemplate;
        if (string.IsNullOrWhiteSpace(template)
            || !template.Contains("{0}", StringComparison.Ordinal))
            return "what is " + match + "?";

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture, template, match);
    }

    /// <summary>Same match rules as <see cref="TryApply"/>, without mutating state.</summary>
    public static string? MatchSense(SubjectAmbiguity amb, string prompt, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(amb);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);

        string residue = NormalizeCorrectionResidue(prompt, language);
        if (residue.Length == 0) return null;

        // The assumed sense comes first so the user can reaffirm the default as well as pick a
        // runner-up. Capacity is the alternatives plus that one entry.
        var senses = new List<string>(amb.Alternatives.Count + 1) { amb.Assumed };
        senses.AddRange(amb.Alternatives);

        string? match = null;
        foreach (string sense in senses)
        {
            if (!SenseMatchesResidue(sense, residue, amb.Subject)) continue;
            // Two different senses that both match the residue give null, since choosing either
            // would be a guess. The same display listed twice, in any casing, still counts as one
            // match.
            if (match is not null && !string.Equals(match, sense, StringComparison.OrdinalIgnoreCase))
                return null; // ambiguous among engine senses — stay declined
            match = sense;
        }
        return match;
    }

    /// <summary>
    /// Normalizes a clarifying-follow-up prompt down to its CONCEPT
    /// residue by stripping any leading correction or determiner
    /// prefix from the language pack's
    /// <see cref="ILanguage.SenseCorrectionLeadPrefixes"/> and
    /// <see cref="ILanguage.SenseCorrectionDeterminerPrefixes"/>
    /// (iterated, longest-match first, until a fixed point so a
    /// compound prefix such as "no actually " collapses fully), and
    /// collapsing a bare negation from
    /// <see cref="ILanguage.SenseCorrectionBareNegations"/> to the
    /// empty string (there is no replacement concept yet — the user
    /// has only said "no").
    /// </summary>
    internal static string NormalizeCorrectionResidue(string prompt, ILanguage language)
    {
        string text = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        if (text.Length == 0) return string.Empty;

        string work = text.ToLowerInvariant().TrimEnd('.', '!', '?', ',', ';', ':').Trim();

        // Iterate: strip once per list, until a fixed point (at most 4
        // passes), so a compound determiner+cueword or cueword+determiner
        // prefix collapses fully regardless of order. Longest-prefix-first
        // within each list is deterministic.
        for (int pass = 0; pass < 4; pass++)
        {
            string before = work;
            work = StripLongestPrefix(work, language.SenseCorrectionLeadPrefixes);
            work = StripLongestPrefix(work, language.SenseCorrectionDeterminerPrefixes);

            // A leading "actually " ("actually dachshund") is prose
            // framing, not concept vocabulary.
            if (work.StartsWith("actually ", StringComparison.Ordinal))
                work = work["actually ".Length..].TrimStart();

            // The fixed point is tested before the trailing-punctuation trim, so a pass that only
            // trims punctuation never counts as progress.
            if (string.Equals(before, work, StringComparison.Ordinal)) break;

            work = work.Trim().TrimEnd('.', '!', '?', ',', ';', ':').Trim();
        }

        foreach (string negation in language.SenseCorrectionBareNegations)
        {
            if (string.Equals(work, negation, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
        }

        // A residue the language pack classifies as non-affirmative
        // names no replacement concept: empty residue.
        if (language.ClassifyAffirmation(work) is false)
            return string.Empty;

        return work;
    }

    /// <summary>
    /// Removes the single longest entry of <paramref name="prefixes"/>
    /// that <paramref name="text"/> starts with (ordinal,
    /// case-insensitive — <paramref name="text"/> is already
    /// lower-cased by the caller), and trims whitespace at the cut.
    /// An empty list, or no matching prefix, returns
    /// <paramref name="text"/> unchanged.
    /// </summary>
    private static string StripLongestPrefix(string text, IReadOnlyList<string> prefixes)
    {
        if (prefixes.Count == 0 || text.Length == 0) return text;

        string? matched = null;
        foreach (string prefix in prefixes)
        {
            if (string.IsNullOrEmpty(prefix)) continue;
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The longest match wins, so with "no" and "no actually" both listed, "no actually
            // dachshund" loses the whole compound in one step.
            if (matched is null || prefix.Length > matched.Length)
                matched = prefix;
        }

        return matched is null ? text : text[matched.Length..].TrimStart();
    }

    internal static bool SenseMatchesResidue(string senseDisplay, string residue,
                                             string? headSubject = null)
    {
        if (string.IsNullOrWhiteSpace(senseDisplay) || string.IsNullOrWhiteSpace(residue))
            return false;

        // Full display match.
        if (string.Equals(senseDisplay, residue, StringComparison.OrdinalIgnoreCase))
            return true;

        // The bare head subject ("mouse") is NEVER itself a refinement
        // answer. Refinement answers must specify a reading
        // (parenthetical, or a sense display containing more than the
        // head).
        if (headSubject is not null &&
            string.Equals(residue, headSubject, StringComparison.OrdinalIgnoreCase))
            return false;

        // Parenthetical-only match: Dog (dachshund) → "dachshund".
        string? parenthetical = ExtractParenthetical(senseDisplay);
        if (parenthetical is not null
            && string.Equals(parenthetical, residue, StringComparison.OrdinalIgnoreCase))
            return true;

        // Containment-only fallback, AFTER parenthetical: the residue
        // must appear as a whole word inside the sense display, and the
        // display must carry more than the residue itself.
        if (headSubject is not null
            && string.Equals(residue, headSubject, StringComparison.OrdinalIgnoreCase))
            return false;
        // The display must differ from the residue, so containment only matches text that is part
        // of a longer display. With "Dog (dachshund)", "dachshund" matches here or by
        // parenthetical, and "dog" was rejected above.
        return ContainsWholeWord(senseDisplay, residue)
            && !string.Equals(senseDisplay, residue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The text between the last "(" and the matching ")" in
    /// a display, or null.</summary>
    internal static string? ExtractParenthetical(string display)
    {
        int open = display.LastIndexOf('(');
        int close = display.LastIndexOf(')');
        // Null when there is no "(", when ")" comes before it, or when the brackets are empty as
        // in "()". The last pair is used, so "A (b) (c)" yields "c".
        if (open < 0 || close <= open + 1) return null;
        return display[(open + 1)..close].Trim();
    }

    private static bool ContainsWholeWord(string text, string word)
    {
        if (word.Length == 0) return false;
        int idx = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0)
        {
            // Letters or digits on either side reject the hit, so "cat" does not match inside
            // "catalog". Punctuation and spaces count as word boundaries.
            bool leftOk = idx == 0 || !char.IsLetterOrDigit(text[idx - 1]);
            int end = idx + word.Length;
            bool rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (leftOk && rightOk) return true;
            // The search restarts one character after the previous hit, so overlapping occurrences
            // are still checked. It stops once a hit reaches the end of the text.
            idx = end >= text.Length ? -1 : text.IndexOf(word, idx + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
}
