/*
 * Splits prompt text into pieces using word lists supplied by the ILanguage. Subject phrases split
 * on commas and coordinator words. A "wh coordinator wh rest" prompt becomes two questions that
 * share the rest. An "X, coordinator Y" prompt becomes two questions when both halves pass
 * LooksLikeQuestion. StripQualifierLead removes leading qualifier phrases. Every method is static
 * and keeps no state, so callers pass the language on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Host-free prompt string splitters for compound questions and subject
/// coordination. Plan/observe decline helpers live on <see cref="PlanObserveReplan"/>.
/// </summary>
public static class PromptSplitters
{
    /// <summary>
    /// Splits a subject on commas and on coordinator words. Empty segments are
    /// dropped.
    /// </summary>
    public static IReadOnlyList<string> SplitSubjectCoordination(string subject, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(language);
        IReadOnlyList<string> coords = language.CoordinatorWords;
        List<string> parts = [];
        // Commas split first; inside each comma group a coordinator word closes the current
        // buffer, so "apples, pears and plums" gives "apples", "pears", "plums". Coordinators are
        // never kept, and a leading or repeated coordinator adds nothing because the buffer is
        // empty then; an empty subject yields an empty list.
        string[] groups = subject.Split(',');
        foreach (string group in groups)
        {
            // Splitting on a single space with RemoveEmptyEntries collapses runs of spaces, but
            // tabs or other whitespace stay inside words.
            string[] words = group.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            List<string> buf = new();
            foreach (string word in words)
            {
                if (IsCoordinator(word, coords))
                {
                    if (buf.Count > 0)
                    {
                        string part = string.Join(' ', buf).Trim();
                        if (part.Length > 0) parts.Add(part);
                        buf.Clear();
                    }
                    continue;
                }
                buf.Add(word);
            }
            // Words after the last coordinator in a comma group become that group's final part.
            if (buf.Count > 0)
            {
                string part = string.Join(' ', buf).Trim();
                if (part.Length > 0) parts.Add(part);
            }
        }
        return parts;
    }

    /// <summary>
    /// Shape <c>wh coordinator wh rest</c> (e.g. "which or what is heavier?") —
    /// two sub-questions <c>wh rest</c>. Returns null on any mismatch.
    /// </summary>
    public static IReadOnlyList<string>? SplitWhCoordinator(ILanguage language, string prompt)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);
        // Positions are fixed: tokens[0] and tokens[2] must be question words, tokens[1] a
        // coordinator, and at least one more token forms the rest. "which or what is heavier?"
        // gives "which is heavier?" and "what is heavier?"; punctuation stays on tokens, so
        // "which, or" fails the coordinator test.
        string[] tokens = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 4) return null;
        IReadOnlyList<string> wh = language.QuestionWords;
        // An empty word list can never match, so it returns null before any token is tested.
        if (wh.Count == 0) return null;
        IReadOnlyList<string> coords = language.CoordinatorWords;
        if (coords.Count == 0) return null;
        bool whLead = ContainsCaseInsensitive(wh, tokens[0]);
        bool whSecond = ContainsCaseInsensitive(wh, tokens[2]);
        bool coordMiddle = ContainsCaseInsensitive(coords, tokens[1]);
        if (!(whLead && coordMiddle && whSecond)) return null;
        string rest = string.Join(' ', tokens, 3, tokens.Length - 3);
        return new[] { tokens[0] + " " + rest, tokens[2] + " " + rest };
    }

    /// <summary>
    /// Splits a polar compound on <c>", coord "</c> (first matching
    /// <see cref="ILanguage.CoordinatorWords"/>) when both tails look like questions.
    /// </summary>
    public static IReadOnlyList<string>? SplitCompoundQuestions(ILanguage language, string prompt)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);
        IReadOnlyList<string> coords = language.CoordinatorWords;
        if (coords.Count == 0) return null;
        // Terminators are trimmed before the search and "?" is appended to each half. "Is it red,
        // and does it fly?" with "and" gives "Is it red?" and "does it fly?". ToLowerInvariant
        // keeps string length, so indexes found in lower also slice core.
        string core = language.TrimSentenceTerminators(prompt.Trim());
        string lower = core.ToLowerInvariant();
        int idx = -1;
        int next = -1;
        // Coordinators are tried in list order, and the first one found anywhere wins, even if
        // another coordinator occurs earlier in the prompt.
        foreach (string c in coords)
        {
            string needle = ", " + c.ToLowerInvariant() + " ";
            int found = lower.IndexOf(needle, StringComparison.Ordinal);
            if (found >= 0) { idx = found; next = found + needle.Length; break; }
        }
        if (idx < 0) return null;
        string left = core[..idx].Trim();
        string right = core[next..].Trim();
        if (left.Length == 0 || right.Length == 0) return null;
        if (!LooksLikeQuestion(language, left)) return null;
        if (!LooksLikeQuestion(language, right)) return null;
        return new[] { left + "?", right + "?" };
    }

    /// <summary>
    /// Strips leading qualifiers (the language's <c>QualifierLeadStrips</c>,
    /// e.g. "at least ") from a subject/object string, repeatedly. Idempotent.
    /// </summary>
    public static string StripQualifierLead(ILanguage language, string s)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(s);
        // The loop repeats until no prefix matches, so "at least at least 5" loses both. Each pass
        // removes only the first matching prefix in list order. Prefixes are compared ordinally
        // against the lowered text as written, and the remainder keeps its original casing.
        string cur = s;
        while (true)
        {
            string lower = cur.ToLowerInvariant();
            bool stripped = false;
            foreach (string prefix in language.QualifierLeadStrips)
            {
                if (!lower.StartsWith(prefix, StringComparison.Ordinal)) continue;
                cur = cur[prefix.Length..];
                stripped = true;
                break;
            }
            if (!stripped) return cur;
        }
    }

    /// <summary>
    /// A half counts as a question if its first token is a question word or a polar or modal
    /// auxiliary; failing those, ParseQuestion on the whole half decides.
    /// </summary>
    private static bool LooksLikeQuestion(ILanguage language, string s)
    {
        string firstToken = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts
            ? parts[0].ToLowerInvariant()
            : string.Empty;
        if (firstToken.Length == 0) return false;
        foreach (string w in language.QuestionWords)
            if (string.Equals(w, firstToken, StringComparison.OrdinalIgnoreCase)) return true;
        if (language.IsPolarYesNoAux(firstToken)) return true;
        if (language.IsModalAux(firstToken)) return true;
        return language.ParseQuestion(s) is not null;
    }

    private static bool IsCoordinator(string word, IReadOnlyList<string> coords)
    {
        foreach (string c in coords)
            if (string.Equals(c, word, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool ContainsCaseInsensitive(IReadOnlyList<string> list, string target)
    {
        foreach (string s in list)
            if (string.Equals(s, target, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
