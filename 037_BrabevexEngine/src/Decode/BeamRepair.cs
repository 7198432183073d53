using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Decode;

/// <summary>
/// The repair primitive, pure and side-effect free.
/// </summary>
public static class BeamRepair
{
    public readonly record struct JudgeResult(bool Ok, string OffendingSurface);

    public sealed record Outcome(string Sentence, int AttemptIndex, bool Repaired);

    /// <summary>
    /// Keep the longest best-beam prefix strictly before the first offending word,
    /// order candidates keeping that prefix before divergent ones, then one attempt per
    /// candidate until the judge passes or <paramref name="maxAttempts"/> is spent.
    /// </summary>
    public static Outcome RepairBySelection(
        IReadOnlyList<string> candidates,
        Func<string, JudgeResult> judge,
        ILanguage language,
        int maxAttempts)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(judge);
        ArgumentNullException.ThrowIfNull(language);
        // No candidates or no attempt budget gives a null sentence and index -1.
        if (candidates.Count == 0 || maxAttempts <= 0)
            return new Outcome(null!, -1, false);

        string best = candidates[0];
        var firstVerdict = judge(best);
        // A passing best candidate is returned as not repaired, using one judge call.
        if (firstVerdict.Ok)
            return new Outcome(best, 0, false);

        IReadOnlyList<string> prefix = GoodPrefix(best, firstVerdict.OffendingSurface, language);
        var order = OrderByDivergence(candidates, prefix, firstVerdict.OffendingSurface, language);

        // The judge call on the best candidate already counts as attempt one, so maxAttempts 3
        // tries at most two more candidates.
        int attempts = 1;
        foreach (int idx in order)
        {
            if (attempts >= maxAttempts) break;
            attempts++;
            var v = judge(candidates[idx]);
            if (v.Ok)
                return new Outcome(candidates[idx], idx, true);
        }
        return new Outcome(null!, -1, false);
    }

    // === the prefix kept from the best beam ending before the offending word ===

    /// <summary>
    /// The words of the best beam that precede the first offending word. Empty when the
    /// offending word opens the sentence or does not appear.
    /// </summary>
    private static IReadOnlyList<string> GoodPrefix(string sentence, string offending, ILanguage language)
    {
        // Without an offending surface no prefix is kept, so every candidate is ordered as
        // divergent.
        if (string.IsNullOrWhiteSpace(offending)) return Array.Empty<string>();
        var words = LowerWords(sentence, language);
        int cut = EarliestOffending(words, offending);
        // Strict: cut <= 0 means the offending word opens the sentence; nothing before to keep.
        if (cut <= 0) return Array.Empty<string>();
        return words.GetRange(0, cut);
    }

    // === ordering: prefix-keeping first, then divergent ===

    private static List<int> OrderByDivergence(
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> prefix,
        string offending,
        ILanguage language)
    {
        var good = new List<int>();
        var divergent = new List<int>();
        // Starts at 1 because candidate 0 has already been judged.
        for (int i = 1; i < candidates.Count; i++)
        {
            var words = LowerWords(candidates[i], language);
            // A candidate counts as prefix-keeping only if it starts with the kept prefix and
            // contains none of the offending words; an empty prefix sends every candidate to the
            // divergent group.
            if (prefix.Count > 0 && StartsWith(words, prefix) && !ContainsAnyToken(words, offending))
                good.Add(i);
            else
                divergent.Add(i);
        }
        // Each group keeps the original candidate order, with prefix-keeping candidates first.
        good.AddRange(divergent);
        return good;
    }

    private static List<string> LowerWords(string s, ILanguage language)
    {
        var ws = language.SplitWords(s);
        var lower = new List<string>(ws.Count);
        foreach (var w in ws) lower.Add(w.ToLowerInvariant());
        return lower;
    }

    /// <summary>
    /// Index of the earliest word of the offending surface that appears in the sentence,
    /// or -1 when none appears. Earliest wins because repair keeps the good prefix
    /// (everything BEFORE this word).
    /// </summary>
    private static int EarliestOffending(List<string> words, string offending)
    {
        int best = -1;
        // Multi-word offending surfaces are split on spaces; each part's first occurrence is
        // compared and the smallest index wins.
        foreach (var part in offending.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            for (int i = 0; i < words.Count; i++)
            {
                if (words[i] == part)
                {
                    // A later occurrence can't improve the result, so the scan for this part stops
                    // without changing it.
                    if (best >= 0 && i >= best) break;
                    best = i;
                    break;
                }
            }
        }
        return best;
    }

    private static bool StartsWith(List<string> words, IReadOnlyList<string> prefix)
    {
        // A prefix longer than the sentence can never match.
        if (prefix.Count > words.Count) return false;
        for (int i = 0; i < prefix.Count; i++)
            if (!string.Equals(words[i], prefix[i], StringComparison.Ordinal))
                return false;
        return true;
    }

    private static bool ContainsAnyToken(List<string> words, string offending)
    {
        if (string.IsNullOrWhiteSpace(offending)) return false;
        foreach (var part in offending.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (words.Contains(part)) return true;
        return false;
    }
}
