using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Picks the articles for a subject word. Word-form lookups plus URL slug
/// matching keep composition from mis-attributing a compound’s articles to
/// a stand-alone word.
/// </summary>
public static class ArticleResolver
{
    /// <summary>
    /// All <see cref="Article"/>s whose subject token matches <paramref name="subj"/>.
    /// <para>Candidate tokens come from the compound store and the vocabulary.
    /// For single-word subjects the
    /// <see cref="ReasonerKeys.ResolveCompoundByAffix"/> result is added too
    /// when <see cref="RecordPredicates.IsNameExtensionCompound"/> accepts it,
    /// and every match must also pass <see cref="ArticleSlugMatchesSubject"/>.</para>
    /// </summary>
    public static List<uint> ArticleIdsForSubject(
        string subj, Context ctx
    )
    {
        ArgumentNullException.ThrowIfNull(subj);
        ArgumentNullException.ThrowIfNull(ctx);
        // Lowercased once so every store lookup, the space test and the slug comparison all see
        // the same form.
        string subjectLower = subj.ToLowerInvariant();

        // Resolve exact token(s) for the lemma.
        var candidateTokens = new List<TokenId>();

        // Compounds first — multi-word phrases the user typed as a
        // single concept come before the same words as
        // dictionary headwords.
        if (ctx.Compounds.TryLookup(subjectLower)
            is uint compoundId)
        {
            candidateTokens.Add(TokenId.From(compoundId));
        }

        if (ctx.Vocab.TryGetId(subjectLower, out uint surfaceIdV))
        {
            TokenId candidate = TokenId.From(surfaceIdV);
            // A word can be both a compound and a vocabulary entry under one id; the check keeps
            // it from being listed twice.
            if (!candidateTokens.Contains(candidate))
            {
                candidateTokens.Add(candidate);
            }
        }

        // Affix resolution applies only to single words; a typed phrase has already been tried
        // whole against the compound store.
        if (!subjectLower.Contains(' '))
        {
            TokenId? affix = ReasonerKeys.ResolveCompoundByAffix(subjectLower, ctx.Compounds, ctx.Articles, ctx.NgramOracle);
            if (affix is not null)
            {
                string? affixLower = ctx.Compounds.Get(affix.Value.SurfaceId)?.Display.ToLowerInvariant();
                // The affix compound is added only when it extends the subject's name, so a
                // compound that merely contains the word cannot bring its articles in.
                if (affixLower is not null
                    && RecordPredicates.IsNameExtensionCompound(
                        subjectLower, affixLower, ctx.AsPredicateContext()))
                {
                    if (!candidateTokens.Contains(affix.Value))
                    {
                        candidateTokens.Add(affix.Value);
                    }
                }
            }
        }

        // Multi-word subjects skip the slug check; an empty subject also skips it, because slug
        // matching needs a word to look for.
        bool singleWordSubject = subjectLower.Length > 0 && !subjectLower.Contains(' ');

        // For single-word subjects, only exact / dominant-sense articles are
        // acceptable. Namesake slugs like Lucky_Charms or Soft_Ice_Cream are
        // compounds that contain the subject as an isolated token; they belong
        // to themselves, not to the single-word entry.
        var matches = new List<uint>();
        foreach (Article art in ctx.Articles.All)
        {
            if (!candidateTokens.Contains(art.Subject))
            {
                continue;
            }
            // Token equality alone would accept a namesake compound's article, since its subject
            // token can equal the word's; the slug decides.
            if (singleWordSubject && !ArticleSlugMatchesSubject(ctx, art.Source, subjectLower))
            {
                continue;
            }
            matches.Add(art.Id);
        }
        return matches;
    }

    /// <summary>
    /// Scores an article for the density fallback: exact display match,
    /// display word count, source reliability and sentence count.
    /// </summary>
    public static (byte Exact, int WordCount, byte Reliability, int SentenceCount)
        ScoreTarget(uint aid, string subjectLower, Context ctx)
    {
        ArgumentNullException.ThrowIfNull(subjectLower);
        ArgumentNullException.ThrowIfNull(ctx);
        Article? art = ctx.Articles.Get(aid);
        if (art is null)
        {
            // Worst on every field: not exact, maximal word count, zero reliability and zero
            // sentences, so a missing article ranks last.
            return ((byte)0, int.MaxValue, 0, 0);
        }
        uint surfaceId = art.Subject.SurfaceId;
        CompoundEntry? comp = ctx.Compounds.Get(surfaceId);
        // Compound display wins over the vocabulary form for the same surface id, matching the
        // compounds-first order used when resolving.
        string disp = (comp?.Display
            ?? ctx.Vocab.Display(surfaceId)).ToLowerInvariant();
        byte exact = (byte)(disp == subjectLower ? 1 : 0);
        // Word count of the display, e.g. "soft ice cream" gives 3; fewer words means a closer
        // fit.
        int wc = disp.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        byte rel = SourceKindInfer.FromUrl(art.Source).Reliability();
        return (exact, wc, rel, art.SentenceCount);
    }

    /// <summary>
    /// True when the URL slug (the segment after <c>/wiki/</c>,
    /// <c>/page/</c>, <c>/article/</c>, or <c>/articles/</c>), compared
    /// case-insensitively, fits <paramref name="subjectLower"/>: an exact
    /// match, a parenthetical sense that is the dominant one, or a trailing
    /// subject whose leading words are linkers or long words without
    /// articles of their own. Sources without a recognisable slug match.
    /// </summary>
    public static bool ArticleSlugMatchesSubject(
        Context ctx, string source, string subjectLower)
    {
        // Short glue words such as determiners and prepositions may lead a slug without making it
        // a different compound.
        bool IsLinker(string w) =>
            ctx.Vocab.TryGetId(w, out uint lid)
            && ctx.Vocab.Class(lid) is OpClass.Conj or OpClass.Comparison or OpClass.Det or OpClass.Prep;
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(subjectLower);
        if (source.Length == 0)
        {
            // With no URL there is nothing to reject on, so the article is kept.
            return true;
        }
        string[] prefixes = ["/wiki/", "/page/", "/article/", "/articles/"];
        string? slug = null;
        foreach (string pre in prefixes)
        {
            // LastIndexOf picks the final prefix occurrence, so a nested path still yields the
            // trailing slug.
            int i = source.LastIndexOf(pre, StringComparison.Ordinal);
            if (i >= 0)
            {
                slug = source[(i + pre.Length)..];
                break;
            }
        }
        if (slug is null)
        {
            return true;
        }
        // Fragment and query are cut before comparing, e.g. "Salt#Uses" becomes "Salt".
        int hashIdx = slug.IndexOf('#');
        if (hashIdx >= 0)
        {
            slug = slug[..hashIdx];
        }
        int queryIdx = slug.IndexOf('?');
        if (queryIdx >= 0)
        {
            slug = slug[..queryIdx];
        }
        slug = slug.TrimEnd('/');
        if (slug.Length == 0)
        {
            return true; // Bare-host URL.
        }
        string slugLower = slug.ToLowerInvariant();
        if (slugLower == subjectLower)
        {
            return true; // Exact slug match.
        }
        // Slugs join words with underscores, e.g. "soft_ice_cream" splits into three parts.
        string[] parts = slugLower.Split('_');
        if (parts.Length == 0)
        {
            return true;
        }
        int last = parts.Length - 1;
        int wordIdx = -1;
        for (int i = 0; i < parts.Length; i++)
        {
            // Only the first whole-part match counts; substrings like "salt" inside "saltwater" do
            // not match.
            if (parts[i] == subjectLower)
            {
                wordIdx = i;
                break;
            }
        }
        if (wordIdx < 0)
        {
            return false;
        }
        if (wordIdx == 0)
        {
            // Leading subject: only a parenthetical sense qualifies, and only
            // when it is the dominant one.
            string after = slugLower.Length > subjectLower.Length + 1
                ? slugLower[(subjectLower.Length + 1)..]
                : string.Empty;
            // Length above two requires at least one character between the parentheses; "()" is
            // rejected.
            if (!(after.Length > 2 && after.StartsWith('(') && after.EndsWith(')')))
            {
                return false;
            }
            return IsDominantSenseSlug(slugLower, subjectLower, ctx);
        }
        // The subject in a middle position is always rejected, since a compound built around it
        // owns the article.
        if (wordIdx == last)
        {
            for (int i = 0; i < wordIdx; i++)
            {
                string leadPart = parts[i];
                // Leading parts shorter than four letters are allowed only as linkers, which
                // rejects short modifier words.
                if (leadPart.Length < 4
                    && !IsLinker(leadPart))
                {
                    return false;
                }
            }
            // Runs after the cheaper length check because it scans every article for each leading
            // part.
            for (int i = 0; i < wordIdx; i++)
            {
                if (PrefixHasDedicatedArticle(parts[i], ctx))
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when the slug, with underscores read as spaces, is the first of
    /// the subject's <see cref="ReasonerKeys.AmbiguousCandidates"/>, or when
    /// there are no candidates.
    /// </summary>
    private static bool IsDominantSenseSlug(
        string slugLower, string subjectLower, Context ctx)
    {
        var cands = ReasonerKeys.AmbiguousCandidates(
            subjectLower, ctx.Compounds, ctx.Articles, ctx.Vocab);
        if (cands.Count == 0)
        {
            return true;
        }
        string bareSlug = slugLower.Replace('_', ' ');
        // Candidates are ordered with the dominant sense first, so only index 0 counts.
        return cands[0].Item1.Equals(bareSlug, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True if <paramref name="word"/> (a single lowercase word) has a
    /// dedicated article of its own — either its own compound subject
    /// (abrasive as a compound) or its dictionary-token id
    /// (abrasive as a dictionary word). Used
    /// by <see cref="ArticleSlugMatchesSubject"/> to reject multi-word
    /// slugs whose leading words are in the article corpus
    /// <i>as standalone articles</i> — those standalone articles own the
    /// word, and the bigger compound using it as an attributive shouldn’t
    /// bind to the subject.
    /// </summary>
    public static bool PrefixHasDedicatedArticle(string word, Context ctx)
    {
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(ctx);
        // Same compound-then-vocabulary candidate order as subject resolution, so both sides agree
        // on what a word's own article is.
        var matchTokens = new List<TokenId>(2);
        if (ctx.Compounds.TryLookup(word) is uint compoundId)
        {
            matchTokens.Add(TokenId.From(compoundId));
        }
        if (ctx.Vocab.TryGetId(word, out uint tid))
        {
            TokenId candidate = TokenId.From(tid);
            if (!matchTokens.Contains(candidate))
            {
                matchTokens.Add(candidate);
            }
        }
        // A word unknown to both stores cannot own an article; returning early avoids a full
        // article scan.
        if (matchTokens.Count == 0)
        {
            return false;
        }
        foreach (Article art in ctx.Articles.All)
        {
            if (matchTokens.Contains(art.Subject))
            {
                return true;
            }
        }
        return false;
    }

    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        NgramOracle NgramOracle,
        ILanguage Language,
        INgramOracle? JudgeOracle = null)
    {
        public RecordPredicates.Context AsPredicateContext() =>
            new RecordPredicates.Context(
                Vocab, Compounds, Entities, Articles, NgramOracle, Language, JudgeOracle);
    }
}
