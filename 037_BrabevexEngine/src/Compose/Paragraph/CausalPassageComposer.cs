/*
 * Builds a paragraph of source sentences about a subject by choosing matching articles, ranking
 * them and pulling qualifying sentences from their raw text. Articles qualify when their subject
 * surface equals the subject or starts or ends with it as a whole word, and when they pass slug
 * and reliability checks. The survivors are sorted on ArticleResolver.ScoreTarget results.
 * Sentences are then read article by article in that order, filtered by length, chrome detection
 * and token prefix matches, and deduplicated until the limit is reached.
 */
using System;
using System.Collections.Generic;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Vc = Brabevex.Engine.Vocab.Vocab;

namespace Brabevex.Engine.Compose.Paragraph;

public static class CausalPassageComposer
{
    /// <summary>
    /// Supplies the unsplit sentence strings of an article. A null result means the article
    /// contributes no sentences and is not listed as a source.
    /// </summary>
    public interface IArticleRawSentences
    {
        IReadOnlyList<string> GetRawSentences(Article article);
    }

    public sealed record Context(
        Vc Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        NgramOracle? NgramOracle,
        ILanguage Language,
        IArticleRawSentences RawSentences)
    {
        /// <summary>
        /// Carries the same stores into an ArticleResolver context, with null as the final
        /// argument, so slug matching and scoring see the same data as this composer.
        /// </summary>
        public ArticleResolver.Context AsResolverContext() => new ArticleResolver.Context(
            Vocab, Compounds, Entities, Articles, NgramOracle, Language, null);
    }

    public static SubjectParagraph ComposeCausalPassages(
        Context ctx,
        string subject,
        IReadOnlyList<string> contentTokens,
        IReadOnlyList<string> requiredTokens,
        int limit)
    {
        // Uses a reliability floor of 0, no grounding tokens and non-strict required-token
        // matching, so the only reliability gate left is the one for bare subjects.
        return ComposeCausalPassagesWithMinReliability(ctx, subject, contentTokens, requiredTokens, limit, 0);
    }

    public static SubjectParagraph ComposeCausalPassagesWithMinReliability(
        Context ctx,
        string subject,
        IReadOnlyList<string> contentTokens,
        IReadOnlyList<string> requiredTokens,
        int limit,
        byte minSourceReliability,
        IReadOnlyList<string>? groundingTokens = null,
        bool strictRequiredTokens = false)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(contentTokens);
        ArgumentNullException.ThrowIfNull(requiredTokens);

        var subjectLower = subject.Trim().ToLowerInvariant();
        if (subjectLower.Length == 0)
            return new SubjectParagraph();

        // A subject with no space after trimming counts as a single slug-like word such as "fire".
        // That turns on the slug check below, and the reliability check when the word is not a
        // known proper noun.
        var bareSlugSubject = !subjectLower.Contains(' ');
        bool needsTrustedSource = bareSlugSubject
            && (!ctx.Vocab.TryGetId(subjectLower, out uint subjId) || ctx.Vocab.Class(subjId) != OpClass.ProperNoun);
        int subjectTokenCount = SplitCount(subjectLower);
        // Caps how much longer an article's surface may be than the subject. A one-token subject
        // "fire" admits surfaces of up to three tokens, such as "forest fire", but not longer
        // ones.
        const int maxSurfaceExcess = 2;
        var resolverCtx = ctx.AsResolverContext();

        var candidates = new List<uint>();
        foreach (var article in ctx.Articles.All)
        {
            var surface = SubjectSurfaceFor(article, ctx).ToLowerInvariant();
            int surfaceTokens = SplitCount(surface);
            if (surfaceTokens > subjectTokenCount + maxSurfaceExcess)
                continue;
            var exact = surface == subjectLower;
            // The added space makes the prefix and suffix tests whole-word ones, so "fire season"
            // matches "fire" but "campfire" does not.
            var prefix = surface.StartsWith(subjectLower + " ", StringComparison.Ordinal);
            var suffix = surface.EndsWith(" " + subjectLower, StringComparison.Ordinal);
            if (!exact && !prefix && !suffix)
                continue;
            if (bareSlugSubject
                && !ArticleResolver.ArticleSlugMatchesSubject(resolverCtx, article.Source, subjectLower))
                continue;
            byte rel = SourceKindInfer.FromUrl(article.Source).Reliability();
            // A bare subject that is not a known proper noun only accepts sources whose inferred
            // reliability is at least 75, on top of the caller's own minimum.
            if (needsTrustedSource && rel < 75)
                continue;
            if (rel < minSourceReliability)
                continue;
            candidates.Add(article.Id);
        }
        if (candidates.Count == 0)
            return new SubjectParagraph();

        // Sort order is Item1 descending, then Item2 ascending, then the large-article flag with
        // flagged first, then Item3 descending, then Item4 descending.
        candidates.Sort((aId, bId) =>
        {
            var a = ArticleResolver.ScoreTarget(aId, subjectLower, resolverCtx);
            var b = ArticleResolver.ScoreTarget(bId, subjectLower, resolverCtx);
            byte aWiki = LargeArticleFlag(a.Item4);
            byte bWiki = LargeArticleFlag(b.Item4);
            var cmp = b.Item1.CompareTo(a.Item1);
            if (cmp != 0) return cmp;
            cmp = a.Item2.CompareTo(b.Item2);
            if (cmp != 0) return cmp;
            cmp = bWiki.CompareTo(aWiki);
            if (cmp != 0) return cmp;
            cmp = b.Item3.CompareTo(a.Item3);
            if (cmp != 0) return cmp;
            return b.Item4.CompareTo(a.Item4);
        });

        var sentences = new List<string>();
        var sentenceKeys = new List<string>();
        var sources = new List<string>();
        var lang = ctx.Language;

        for (int pass = 0; pass < 2; pass++)
        {
            var relaxed = pass == 1;
            // Pass 1 runs only when pass 0 kept nothing. It is skipped when contentTokens is
            // empty, because PrefixMatch already returns true for an empty list and pass 1 would
            // repeat pass 0.
            if (sentences.Count > 0 || (relaxed && contentTokens.Count == 0))
                break;
            if (relaxed && strictRequiredTokens)
                break;
            foreach (var articleId in candidates)
            {
                // A limit of zero or less ends the scan at once and yields an empty paragraph with
                // its candidate total still set.
                if (sentences.Count >= limit)
                    break;
                var article = ctx.Articles.Get(articleId);
                if (article is null)
                    continue;

                var articleSurface = SubjectSurfaceFor(article, ctx).ToLowerInvariant();
                // For a bare subject whose article surface is exactly the subject, each kept
                // sentence must name the subject literally or match a grounding token. With null
                // groundingTokens, sentences that do not name the subject are dropped.
                bool trustedExactArticle = bareSlugSubject && articleSurface == subjectLower;

                var articleRaw = ctx.RawSentences.GetRawSentences(article);
                if (articleRaw is not null)
                {
                    foreach (var raw in articleRaw)
                    {
                        if (sentences.Count >= limit)
                            break;
                        foreach (var sub in lang.SplitSentences(raw))
                        {
                            if (sentences.Count >= limit)
                                break;

                            int subTokens = SplitCount(sub);
                            // Token counts use whitespace runs, so only sentences of 5 to 70 words
                            // pass.
                            if (subTokens < 5 || subTokens > 70)
                                continue;
                            if (lang.IsChromeSentence(sub))
                                continue;

                            var subLower = sub.ToLowerInvariant();
                            if (trustedExactArticle
                                && !subLower.Contains(subjectLower, StringComparison.Ordinal))
                            {
                                bool mentionsSubject = groundingTokens is not null
                                    && PrefixMatch(sub, groundingTokens, 4);
                                if (!mentionsSubject) continue;
                            }
                            // The content-token match applies only in the first pass. The
                            // required-token match applies in both.
                            if (!relaxed && !PrefixMatch(sub, contentTokens, 4))
                                continue;
                            bool requiredMatch = strictRequiredTokens
                                ? AdaptivePrefixMatch(sub, requiredTokens)
                                : PrefixMatch(sub, requiredTokens, 4);
                            if (!requiredMatch)
                                continue;
                            AddDeduped(lang, sentences, sentenceKeys, sub);
                        }
                    }
                    // The source is recorded once the article returns a non-null sentence list,
                    // whether or not any of its sentences were kept.
                    if (!sources.Contains(article.Source))
                        sources.Add(article.Source);
                }
            }
        }

        // Total reports how many articles qualified, not how many contributed. Every line gets the
        // same fixed shape and verify markers.
        var paragraph = new SubjectParagraph
        {
            Subj = subject,
            Key = subjectLower,
            Total = candidates.Count,
            Emitted = sentences.Count,
            Skipped = 0,
            BankTemplates = 0,
        };
        paragraph.Sentences.AddRange(sentences);
        paragraph.Sources.AddRange(sources);
        foreach (var sentence in sentences)
        {
            paragraph.Lines.Add(new ComposedLine
            {
                Shape = "causal-passage",
                Variant = 0,
                Variants = 0,
                UsedPronoun = false,
                Verify = "backed",
                Repaired = false,
                SrcIdx = null,
                Sentence = sentence,
            });
        }
        return paragraph;
    }

    /// <summary>
    /// Deduplicates by substring containment on lowercased, terminator-trimmed keys. A new sentence
    /// inside an existing one is dropped. One that contains an existing one replaces it in place
    /// and keeps its position, so "water boils" becomes "water boils at 100 degrees". Only the
    /// first related key is acted on.
    /// </summary>
    private static void AddDeduped(ILanguage lang, List<string> sentences, List<string> keys, string sub)
    {
        var clean = sub.Trim();
        if (clean.Length == 0) return;
        var key = lang.TrimSentenceTerminators(clean).ToLowerInvariant();
        if (key.Length == 0) return;

        for (int i = 0; i < keys.Count; i++)
        {
            if (keys[i].Contains(key, StringComparison.Ordinal))
                return;
            if (key.Contains(keys[i], StringComparison.Ordinal))
            {
                keys[i] = key;
                sentences[i] = Terminated(lang, clean);
                return;
            }
        }
        keys.Add(key);
        sentences.Add(Terminated(lang, clean));
    }

    /// <summary>
    /// The caller has already rejected empty text, so the last character is always present. The
    /// default terminator is appended only when that character is not already a terminator.
    /// </summary>
    private static string Terminated(ILanguage lang, string clean)
    {
        var last = clean[^1];
        return lang.IsSentenceTerminatorChar(last)
            ? clean
            : clean + lang.DefaultSentenceTerminator;
    }

    /// <summary>
    /// Prefers the compound's display text for the surface id and falls back to the vocabulary
    /// display when no compound exists.
    /// </summary>
    private static string SubjectSurfaceFor(Article article, Context ctx)
    {
        var surfaceId = article.Subject.SurfaceId;
        var c = ctx.Compounds.Get(surfaceId);
        return c is null ? ctx.Vocab.Display(surfaceId) : c.Display;
    }

    /// <summary>
    /// Counts maximal runs of non-whitespace characters, so "  a  b " gives 2 and an empty string
    /// gives 0.
    /// </summary>
    private static int SplitCount(string s)
    {
        int n = 0;
        bool inWord = false;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (inWord) { n++; inWord = false; }
            }
            else
            {
                inWord = true;
            }
        }
        // Counts a final word that no trailing whitespace closed.
        if (inWord) n++;
        return n;
    }

    /// <summary>
    /// Splits the lowercased text into letter-or-digit runs and returns true when any run shares
    /// its first minShared characters with a term. With 4, "causes" matches "causal" through
    /// "caus". Words and terms shorter than minShared are ignored. Terms are compared as given, so
    /// only lowercase terms can match on cased letters.
    /// </summary>
    private static bool PrefixMatch(string s, IReadOnlyList<string> list, int minShared)
    {
        if (list.Count == 0) return true;
        var lower = s.ToLowerInvariant();
        int start = -1;
        // Runs to one past the end so the last word is closed without a trailing separator.
        for (int i = 0; i <= lower.Length; i++)
        {
            bool isAlnum = i < lower.Length && char.IsLetterOrDigit(lower[i]);
            if (isAlnum)
            {
                if (start < 0) start = i;
                continue;
            }
            if (start >= 0)
            {
                var word = lower.Substring(start, i - start);
                start = -1;
                if (word.Length < minShared) continue;
                foreach (var term in list)
                {
                    if (term.Length < minShared) continue;
                    int shared = SharedPrefix(word, term);
                    if (shared >= minShared) return true;
                }
            }
        }
        return false;
    }

    private static bool AdaptivePrefixMatch(string s, IReadOnlyList<string> list)
    {
        if (list.Count == 0) return true;
        var lower = s.ToLowerInvariant();
        int start = -1;
        for (int i = 0; i <= lower.Length; i++)
        {
            bool isAlnum = i < lower.Length && char.IsLetterOrDigit(lower[i]);
            if (isAlnum)
            {
                if (start < 0) start = i;
                continue;
            }
            if (start >= 0)
            {
                var word = lower.Substring(start, i - start);
                start = -1;
                foreach (var term in list)
                {
                    // The required shared length grows with the term: "heat" needs all 4
                    // characters, "ignition" needs 6 ("igniti"), and "co2" needs all 3. An empty
                    // term needs 0 and so matches any word.
                    int minShared = Math.Min(term.Length, Math.Max(4, term.Length - 2));
                    if (word.Length < minShared) continue;
                    int shared = SharedPrefix(word, term);
                    if (shared >= minShared) return true;
                }
            }
        }
        return false;
    }

    private static int SharedPrefix(string a, string b)
    {
        // Counts leading characters that are equal under ordinal comparison, stopping at the
        // shorter string's length.
        int limit = Math.Min(a.Length, b.Length);
        int k = 0;
        while (k < limit && a[k] == b[k]) k++;
        return k;
    }

    /// <summary>
    /// Returns 1 when the count is 100 or more and 0 otherwise. The ranking sort uses it as its
    /// third key.
    /// </summary>
    internal static byte LargeArticleFlag(int sentences) => (byte)(sentences >= 100 ? 1 : 0);
}
