/*
 * Pulls the parts of a comparison out of a prompt using the language's marker lists: the qualifier
 * the comparison is about, the list of subjects being compared, a shared subject checked against
 * the compound store and vocab, and a rewrite that puts recent topics in place of a plural
 * pronoun. ComparativeSubjects splits on a "versus" separator first and otherwise needs the prompt
 * to open with an imperative or relational lead. ResolveAnaphoricComparison calls
 * ComparativeSubjects and only rewrites when that finds no subjects. Marker matching is ordinal
 * against a lowercased copy, so the marker lists only match in lowercase.
 */
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

public static class ComparativeExtractor
{
    /// <summary>Extracts the qualifier of a comparative prompt: the text following an alike marker,
    /// a possessive marker or an axis phrase, after sentence terminators are trimmed.</summary>
    public static string ComparativeQualifier(ILanguage language, string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentNullException.ThrowIfNull(prompt);
        // Terminators are trimmed first so a qualifier at the end of a question does not keep its
        // final punctuation; the lowered copy is searched, but slices are taken from s so the
        // returned text keeps its casing.
        string s = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lower = s.ToLowerInvariant();
        // Markers are tried in list order and the first one found anywhere wins, even when another
        // occurs earlier in the text. Any match returns from inside the loop, so the possessive
        // and axis branches only run when no alike marker occurs.
        foreach (string marker in language.ComparativeAlikeMarkers)
        {
            int at = lower.IndexOf(marker, System.StringComparison.Ordinal);
            if (at < 0) continue;
            string after = s[(at + marker.Length)..];
            after = TrimStartWhitespaceAndCommas(after);
            // An alike marker followed by "from" introduces the other comparand rather than a
            // qualifier, so the qualifier is taken from before the marker instead. Without a
            // possessive ending strictly before the marker the method returns null, with no
            // fallback to the later branches.
            if (after.StartsWith("from ", System.StringComparison.OrdinalIgnoreCase))
            {
                // Extract the anchor between the possessive marker and the alike marker.
                // E.g. "which team during Saturday's meeting" — Saturday follows "'s".
                string possessive = language.PossessiveMarker;
                int possIdx = possessive.Length > 0
                    ? lower.IndexOf(possessive, System.StringComparison.Ordinal) : -1;
                if (possIdx >= 0 && possIdx + possessive.Length < at)
                {
                    int start = possIdx + possessive.Length;
                    return s[start..at].Trim();
                }
                return null;
            }
            return PromptSplitters.StripQualifierLead(language, after);
        }
        // Possessive: "the team's strengths during matches"
        string poss = language.PossessiveMarker;
        if (poss.Length > 0)
        {
            // Only the first occurrence of the possessive marker counts; everything after it
            // becomes the qualifier.
            int possIdx = lower.IndexOf(poss, System.StringComparison.Ordinal);
            if (possIdx >= 0)
            {
                string tail = s[(possIdx + poss.Length)..];
                return PromptSplitters.StripQualifierLead(language, tail);
            }
        }
        // Trailing-only axis: "breads for me"
        foreach (string phrase in language.ComparativeAxisPhrases)
        {
            int at = lower.IndexOf(phrase, System.StringComparison.Ordinal);
            if (at < 0) continue;
            string tail = s[(at + phrase.Length)..];
            return PromptSplitters.StripQualifierLead(language, tail);
        }
        return null;
    }

    /// <summary>
    /// Bundles the two lookups ResolveSharedSubject checks candidates against.
    /// </summary>
    public record SubjectContext(Vocab.Vocab Vocab, CompoundStore Compounds);

    /// <summary>
    /// Substrate-grounded shared-subject resolution. Checks whole-prefix candidates of the
    /// question's subject surface against the compound store and the vocab, and returns
    /// the longest one that resolves.
    /// </summary>
    public static string ResolveSharedSubject(SubjectContext ctx, ILanguage language, string subPrompt)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentNullException.ThrowIfNull(subPrompt);
        var q = language.ParseQuestion(subPrompt);
        if (q is null) return null;
        // The surface is split on single spaces only, with empty pieces dropped.
        string[] tokens = q.SubjectSurface.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return null;
        // Prefixes are tried longest first. For a surface of "ice cream cone" the candidates are
        // "ice cream cone", "ice cream", then "ice". The first whose lowercased key is a compound
        // or a vocab entry is returned in its original casing.
        for (int end = tokens.Length; end >= 1; end--)
        {
            string candidate = string.Join(' ', tokens, 0, end);
            string key = candidate.ToLowerInvariant();
            if (ctx.Compounds.TryLookup(key) is not null || ctx.Vocab.TryGetId(key, out _))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns two or more subject strings, or null when the prompt cannot be split into at least
    /// two.
    /// </summary>
    public static IReadOnlyList<string> ComparativeSubjects(ILanguage language, string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentNullException.ThrowIfNull(prompt);
        string lower = language.TrimSentenceTerminators(prompt.Trim()).ToLowerInvariant();
        IReadOnlyList<string> imperativePrefixes = language.ComparativeImperativePrefixes;
        IReadOnlyList<string> relationalLeads = language.ComparativeRelationalLeads;
        bool imperative = StartsWithAny(lower, imperativePrefixes);
        bool relational = StartsWithAny(lower, relationalLeads);
        // The versus split runs before the framing check, so it works on any prompt: "cats vs
        // dogs" gives ["cats", "dogs"]. Because the separators are padded with spaces, "vs" inside
        // a word is never matched. Each side is a lowercased, trimmed slice, and both must be
        // non-empty.
        string[] flatVersus = [" versus ", " vs. ", " vs "];
        foreach (string sep in flatVersus)
        {
            int at = lower.IndexOf(sep, System.StringComparison.Ordinal);
            if (at < 0) continue;
            string left = lower[..at].Trim();
            string right = lower[(at + sep.Length)..].Trim();
            if (left.Length > 0 && right.Length > 0)
                return new[] { left, right };
        }
        if (!imperative && !relational)
            return null;
        // Framing prefix stripped (imperative: "compare ", relational: "which is safer than ",
        // "is a robot safer than ").
        string afterFraming;
        // When the prompt matches both an imperative and a relational lead, the imperative path is
        // taken.
        if (imperative)
        {
            // "Compare X's career and Y's career." — take the subject surface from ParseQuestion,
            // cut it at the possessive marker and strip the axis and alike tails before splitting.
            var question = language.ParseQuestion(prompt);
            if (question is null) return null;
            string subjectSurface = question.SubjectSurface;
            string possessive = language.PossessiveMarker;
            string barePossessive = subjectSurface;
            if (possessive.Length > 0)
            {
                int poss = subjectSurface.ToLowerInvariant().IndexOf(possessive, System.StringComparison.Ordinal);
                if (poss >= 0) barePossessive = subjectSurface[..poss];
            }
            afterFraming = StripAxisAndAlikeTails(barePossessive, language);
        }
        else
        {
            string reln = lower;
            foreach (string rl in relationalLeads)
            {
                // Only the first relational lead in list order that prefixes the text is removed.
                if (lower.StartsWith(rl, System.StringComparison.Ordinal)) { reln = lower[rl.Length..]; break; }
            }
            foreach (string alike in language.ComparativeAlikeMarkers)
            {
                // Handles the "X <alike> from Y" shape directly. Each side loses its possessive
                // tail and then its leading determiner. If either side ends up empty, the next
                // marker is tried before falling through to the coordination split.
                string from = alike + " from ";
                int f = reln.IndexOf(from, System.StringComparison.Ordinal);
                if (f >= 0)
                {
                    string left = language.StripLeadingDeterminer(StripPossessiveTail(reln[..f].Trim(), language));
                    string right = language.StripLeadingDeterminer(StripPossessiveTail(reln[(f + from.Length)..].Trim(), language));
                    if (left.Length > 0 && right.Length > 0)
                        return new[] { left, right };
                }
            }
            // Strip every axis-tail and alike marker so the bare subject remains. Region
            // starts at position 0 and we cut at the earliest alike marker found.
            int regionEnd = reln.Length;
            foreach (string alike in language.ComparativeAlikeMarkers)
            {
                int a = reln.IndexOf(alike, System.StringComparison.Ordinal);
                if (a >= 0 && a < regionEnd) regionEnd = a;
            }
            // Axis phrases are cut as well, so whichever marker or phrase appears earliest ends
            // the subject region.
            afterFraming = StripAxisAndAlikeTails(reln[..regionEnd].Trim(), language);
        }
        // Each coordinated part is cleaned the same way. Parts that are empty or longer than four
        // words are dropped. The result may hold more than two subjects.
        var parts = PromptSplitters.SplitSubjectCoordination(afterFraming, language)
            .Select(s => language.StripLeadingDeterminer(StripPossessiveTail(s, language)).Trim())
            .Where(p => p.Length > 0 && p.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Length <= 4)
            .ToList();
        if (parts.Count < 2) return null;
        return parts;
    }

    /// <summary>
    /// Cuts the surface at the earliest position of any axis phrase or alike marker. Positions come
    /// from the lowered copy and are applied to the original. The surface is returned unchanged
    /// when none is found, and null or empty input is returned as is.
    /// </summary>
    private static string StripAxisAndAlikeTails(string surface, ILanguage language)
    {
        if (string.IsNullOrEmpty(surface)) return surface;
        string lower = surface.ToLowerInvariant();
        int cut = surface.Length;
        foreach (string axis in language.ComparativeAxisPhrases)
        {
            int i = lower.IndexOf(axis, System.StringComparison.Ordinal);
            if (i >= 0 && i < cut) cut = i;
        }
        foreach (string alike in language.ComparativeAlikeMarkers)
        {
            int i = lower.IndexOf(alike, System.StringComparison.Ordinal);
            if (i >= 0 && i < cut) cut = i;
        }
        return cut < surface.Length ? surface[..cut].Trim() : surface;
    }

    /// <summary>
    /// Rewrites the prompt only when it carries comparative framing, ComparativeSubjects finds no
    /// explicit subjects, and the history holds two distinct topics. For topics ending "cats",
    /// "dogs" and the prompt "Compare them.", with "them" among the plural anaphors, the result is
    /// "Compare cats and dogs.". Otherwise it returns null.
    /// </summary>
    public static string ResolveAnaphoricComparison(ILanguage language, string prompt, IReadOnlyList<string> recentTopics)
    {
        System.ArgumentNullException.ThrowIfNull(language);
        System.ArgumentNullException.ThrowIfNull(prompt);
        System.ArgumentNullException.ThrowIfNull(recentTopics);
        string s = language.TrimSentenceTerminators(prompt.Trim());
        string lower = s.ToLowerInvariant();
        if (!(StartsWithAny(lower, language.ComparativeImperativePrefixes) || StartsWithAny(lower, language.ComparativeRelationalLeads)))
            return null;
        if (ComparativeSubjects(language, prompt) is not null) return null;
        if (LastTwoDistinct(recentTopics) is not (string a, string b)) return null;
        // Tokens come from the untrimmed prompt, so punctuation stays attached. Each token is
        // reduced to its letters and digits before it is compared with the anaphor list.
        string[] tokens = prompt.Split(' ');
        for (int i = 0; i < tokens.Length; i++)
        {
            string stripped = new string(tokens[i].Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (stripped.Length == 0) continue;
            bool isAnaphor = false;
            foreach (string pronoun in language.ComparativePluralAnaphors)
                if (string.Equals(stripped, pronoun, System.StringComparison.Ordinal)) { isAnaphor = true; break; }
            if (!isAnaphor) continue;
            // Non-alphanumeric characters after the token's leading letter run are kept, so
            // "them." becomes "cats and dogs.". Only the first anaphor is replaced.
            string trailingPunct = new([.. tokens[i].SkipWhile(char.IsLetterOrDigit).Where(c => !char.IsLetterOrDigit(c))]);
            tokens[i] = a + " and " + b + trailingPunct;
            return string.Join(' ', tokens);
        }
        return null;
    }

    /// <summary>
    /// Scans newest to oldest, skipping blank entries, and compares case-insensitively. It returns
    /// (older, newest), so the older topic is named first, or null when fewer than two distinct
    /// topics exist.
    /// </summary>
    private static (string, string)? LastTwoDistinct(IReadOnlyList<string> recentTopics)
    {
        string newest = null;
        for (int i = recentTopics.Count - 1; i >= 0; i--)
        {
            string t = recentTopics[i];
            if (string.IsNullOrWhiteSpace(t)) continue;
            if (newest is null) { newest = t; continue; }
            if (!string.Equals(t, newest, System.StringComparison.OrdinalIgnoreCase)) return (t, newest);
        }
        return null;
    }

    /// <summary>
    /// Cuts at the first full possessive marker. Failing that, the marker with its trailing
    /// whitespace removed is stripped as a suffix, since the full marker cannot match at the very
    /// end of a part.
    /// </summary>
    private static string StripPossessiveTail(string part, ILanguage language)
    {
        string possessive = language.PossessiveMarker;
        if (possessive.Length == 0) return part;
        int i = part.IndexOf(possessive, System.StringComparison.Ordinal);
        if (i >= 0) return part[..i].Trim();
        string bare = possessive.TrimEnd();
        if (bare.Length > 0 && part.EndsWith(bare, System.StringComparison.Ordinal))
            return part[..^bare.Length].Trim();
        return part;
    }

    private static string TrimStartWhitespaceAndCommas(string s)
    {
        int i = 0;
        while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
        return s[i..];
    }

    /// <summary>
    /// Ordinal prefix test. Callers pass lowercased text, so a prefix containing uppercase letters
    /// never matches.
    /// </summary>
    private static bool StartsWithAny(string s, IReadOnlyList<string> prefixes)
    {
        foreach (string p in prefixes)
            if (s.StartsWith(p, System.StringComparison.Ordinal)) return true;
        return false;
    }
}
