using Brabevex.Engine.Language;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Final-consumer-side filter that drops skeleton sentences whose
/// stems do not match a query's qualifier tokens. General by design:
/// any restricting keyword the user adds (a content noun from the
/// query that is not a canonical anchor) becomes a qualifier the
/// consumer can use to weed out off-topic skeletons.
///
/// Why here (and not at the stitcher). Cutting at the stitcher
/// boundary throws away valid neighbour facts that share a stem with
/// the rest of the subject-key cluster: a 20-Record paragraph holds
/// many distinct facts about the key, and a single cut kills it all.
/// The final consumer is the last place where we know the user's
/// (subject, qualifier) intent and the only place where filtering by
/// surface stem is safe.
///
/// Match rule. A sentence is kept iff at least one of its content
/// tokens shares at least 5 leading characters with at least one
/// qualifier token. Two-sided length≥5 gating prevents short-token
/// noise.
///
/// Fallback. If nothing matches, keep the full paragraph —
/// data-driven substrate limitation, not a system failure. The strict
/// variants return an empty paragraph instead.
///
/// Token-stem-match against the caller's qualifier is the primitive:
/// a static curated set of restricting nouns would not generalise to
/// arbitrary user subject nouns.
/// </summary>
public static class QualifierFilter
{
    /// <summary>Substrate thinness floor for qualifier count in hits.</summary>
    public const int ThinSubstrateHits = 50;

    /// <summary>
    /// Extract content tokens from a multi-token subject phrase.
    /// Length≥3 floor (low enough to not miss informative factoid nouns
    /// in thin articles); function-word filter via the language's
    /// function-word set. Empty list means "caller should fall
    /// through".
    /// </summary>
    public static List<string> QualifierTokens(string phrase, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        ArgumentNullException.ThrowIfNull(lang);
        var result = new List<string>();
        var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in parts)
        {
            var t = TrimNonAlnum(raw).ToLowerInvariant();
            // Tokens under three characters are dropped after punctuation trimming, so "U.S."
            // becomes "u.s" and stays.
            if (t.Length < 3) continue;
            if (lang.IsFunctionWord(t)) continue;
            result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// Drop sentences that do not match the qualifier set; return
    /// <paramref name="p"/> unchanged if nothing matches (substrate
    /// limitation). When the caller passes an empty qualifier, return
    /// <paramref name="p"/> unchanged. This is the factoid path: no
    /// qualifier means no filter.
    /// </summary>
    public static SubjectParagraph FilterByQualifier(SubjectParagraph p, IReadOnlyList<string> qualifier)
    {
        return FilterByQualifierWithMode(p, qualifier, strict: false);
    }

    /// <summary>
    /// Factoid-path filter that retains hits covering every subject token, not only one.
    /// </summary>
    /// <remarks>
    /// Applies the non-strict qualifier filter, then checks that every subject token still appears in some kept sentence. If any subject token
    /// would be lost, the unfiltered paragraph is returned, so a question about several tokens keeps the sentences that mention each of them.
    /// With fewer than two subject tokens the plain qualifier result is returned.
    /// </remarks>
    public static SubjectParagraph FilterByQualifierKeepingSubjects(SubjectParagraph p, IReadOnlyList<string> qualifier, IReadOnlyList<string> subjects)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(qualifier);
        ArgumentNullException.ThrowIfNull(subjects);
        var qualified = FilterByQualifierWithMode(p, qualifier, strict: false);
        // A single-token subject is already handled by the plain qualifier filter; require the multi-token coverage only when there is something to cover.
        if (subjects.Count < 2) return qualified;
        foreach (var token in subjects)
        {
            bool covered = false;
            foreach (var s in qualified.Sentences)
            {
                // Coverage is a raw case-insensitive substring test, not the five-character stem
                // rule, so "cat" is covered by "concatenate".
                if (s.Contains(token, StringComparison.OrdinalIgnoreCase)) { covered = true; break; }
            }
            // Falling back to the whole paragraph keeps sentences for every subject even if that
            // brings back off-topic ones.
            if (!covered) return p;
        }
        return qualified;
    }

    /// <summary>
    /// Strict-mode filter that returns an empty paragraph on no match instead of falling back.
    /// </summary>
    public static SubjectParagraph FilterByQualifierStrict(SubjectParagraph p, IReadOnlyList<string> qualifier)
    {
        return FilterByQualifierWithMode(p, qualifier, strict: true);
    }

    /// <summary>
    /// Strict-mode filter that requires BOTH content and required qualifiers; empty on no match.
    /// </summary>
    /// <remarks>
    /// Content tokens are the topic anchors; required tokens are the user-named specifics that
    /// must co-occur. A sentence passes only when some token matches content AND some token
    /// matches required (an empty list always matches). Sentences are dropped (Emitted = 0)
    /// on no match rather than falling back; an empty result signals substrate limitation.
    ///
    /// Use this from StrictContract emission when a strict spec carries non-empty
    /// <c>RequiredSubjectTokens</c>. With <c>content</c> = <c>{main subject}</c> and
    /// <c>required</c> = <c>{"name"}</c>, the filter forces sentences that contain
    /// the main subject AND a token sharing a prefix with "name".
    /// </remarks>
    public static SubjectParagraph FilterByQualifierStrictWithRequired(
        SubjectParagraph p,
        IReadOnlyList<string> content,
        IReadOnlyList<string> required)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(required);
        // Both lists empty means no constraint at all, so the paragraph is returned as is instead
        // of an empty keep.
        if (content.Count == 0 && required.Count == 0) return p;

        bool PrefixMatch(string s, IReadOnlyList<string> list, int minShared)
        {
            // An empty list counts as matched so that only the non-empty side constrains.
            if (list.Count == 0) return true;
            foreach (var w in SplitOnNonAlnum(s.ToLowerInvariant()))
            {
                if (w.Length < minShared) continue;
                foreach (var x in list)
                {
                    if (x.Length < minShared) continue;
                    // Four shared leading characters here versus five in the non-strict filter;
                    // e.g. "names" and "name" match, "nam" never does.
                    if (SharedPrefix(w, x) >= minShared) return true;
                }
            }
            return false;
        }

        var keptIdxs = new List<int>();
        for (int i = 0; i < p.Sentences.Count; i++)
        {
            var s = p.Sentences[i];
            bool matchContent = PrefixMatch(s, content, 4);
            bool matchRequired = PrefixMatch(s, required, 4);
            if (matchContent && matchRequired) keptIdxs.Add(i);
        }
        if (keptIdxs.Count == 0) return EmptyKeep(p);
        return BuildKept(p, keptIdxs);
    }

    private static SubjectParagraph FilterByQualifierWithMode(
        SubjectParagraph p,
        IReadOnlyList<string> qualifier,
        bool strict)
    {
        bool Matches(string s)
        {
            foreach (var w in SplitOnNonAlnum(s.ToLowerInvariant()))
            {
                // Both word and qualifier must be at least five characters, so "acids" matches
                // "acidic" but "acid" can never match anything.
                if (w.Length < 5) continue;
                foreach (var q in qualifier)
                {
                if (q.Length < 5) continue;
                if (SharedPrefix(w, q) >= 5) return true;
                }
            }
            return false;
        }

        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(qualifier);
        if (qualifier.Count == 0) return p;

        var keptIdxs = new List<int>();
        for (int i = 0; i < p.Sentences.Count; i++)
        {
            if (Matches(p.Sentences[i])) keptIdxs.Add(i);
        }
        if (keptIdxs.Count == 0)
        {
            // Fallback path: substrate limitation, keep full paragraph (non-strict mode).
            if (!strict) return p;
            // Strict path: empty keep — the consumer wanted a qualifier match and none is here.
            return EmptyKeep(p);
        }
        return BuildKept(p, keptIdxs);
    }

    private static SubjectParagraph EmptyKeep(SubjectParagraph p)
    {
        var keep = new SubjectParagraph
        {
            Subj = p.Subj,
            Key = p.Key,
            Total = p.Total,
            Emitted = 0,
            Skipped = p.Emitted,
            BankTemplates = p.BankTemplates,
        };
        keep.Sources.AddRange(p.Sources);
        return keep;
    }

    private static SubjectParagraph BuildKept(SubjectParagraph p, List<int> keptIdxs)
    {
        var keep = new SubjectParagraph
        {
            Subj = p.Subj,
            Key = p.Key,
            Total = p.Total,
            Emitted = keptIdxs.Count,
            // Skipped = remaining dropped count, like StitchEngine semantics.
            Skipped = p.Emitted - keptIdxs.Count,
            BankTemplates = p.BankTemplates,
        };
        foreach (var i in keptIdxs)
        {
            keep.Sentences.Add(p.Sentences[i]);
            // Lines may be shorter than Sentences; a missing line is skipped, so the kept Lines
            // can be fewer than the kept Sentences.
            if (i < p.Lines.Count) keep.Lines.Add(p.Lines[i]);
        }
        keep.Sources.AddRange(p.Sources);
        return keep;
    }

    private static int SharedPrefix(string a, string b)
    {
        int limit = Math.Min(a.Length, b.Length);
        int n = 0;
        while (n < limit && a[n] == b[n]) n++;
        return n;
    }

    // Yields the maximal runs of letters or digits in the string, split on any other character. The caller passes lowercased input.
    private static System.Collections.Generic.IEnumerable<string> SplitOnNonAlnum(string s)
    {
        int start = -1;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsLetterOrDigit(c))
            {
                if (start < 0) start = i;
            }
            else if (start >= 0)
            {
                yield return s.Substring(start, i - start);
                start = -1;
            }
        }
        // Flushes a trailing run that reaches the end of the string with no separator after it.
        if (start >= 0) yield return s.Substring(start);
    }

    private static string TrimNonAlnum(string s)
    {
        int start = 0;
        int end = s.Length;
        while (start < end && !char.IsLetterOrDigit(s[start])) start++;
        while (end > start && !char.IsLetterOrDigit(s[end - 1])) end--;
        // An all-punctuation token trims to empty and is then dropped by the length floor.
        return s[start..end];
    }
}
