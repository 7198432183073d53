using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compare;

public static class SubjectGather
{
    /// <summary>
    /// Inputs for one Gather call. Store and Vocab are required; the other stores may be null and
    /// are passed through to candidate-key resolution and pretty naming.
    /// </summary>
    public sealed record Context(
        Store Store,
        Vocab.Vocab Vocab,
        CompoundStore? Compounds,
        EntityStore? Entities,
        ArticleStore? Articles,
        NgramOracle? NgramOracle);

    // Composite key for record identity — (ArticleId, SentenceIdx, SubjKey,
    // Verb, ObjKey). The relation type is not part of the key, so records
    // the storage layer emits once per inferred relation type or property
    // variant for the same (subject, verb, object) in one sentence collapse
    // into one. Dedup at gather time prevents Answer from rendering the
    // same fact several times.
    private readonly record struct RecordKey(
        uint ArticleId, uint SentenceIdx, string SubjKey, string Verb, string ObjKey);

    /// <summary>
    /// Returns the subject's rows after dedup, qualifier, article, sense, overfire and ISA filters,
    /// with inferred At/Loc rows appended last so they skip those filters.
    /// </summary>
    public static SubjectFacts Gather(Context ctx, string subject, IReadOnlyList<string> qualifierTokens)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(qualifierTokens);

        var candidates = ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);

        var rows = new List<Record>();
        var seenRows = new HashSet<RecordKey>();
        foreach (var key in candidates)
        {
            foreach (var r in ctx.Store.Query(key, verbFilter: null))
            {
                var rKey = new RecordKey(
                    r.ArticleId, r.SentenceIdx,
                    r.Subj.Key(),
                    r.Verb,
                    r.Obj?.Key() ?? string.Empty);
                // Dedup runs before the verb and qualifier checks, so a key rejected once is never
                // reconsidered from a later candidate key.
                if (!seenRows.Add(rKey)) continue;
                if (!ComparatorHelpers.RecordHasRealVerb(r, ctx.Vocab)) continue;
                if (!ComparatorHelpers.TripleMatchesQualifier(r, qualifierTokens)) continue;
                rows.Add(r);
            }
        }

        // Single-word subjects ("tesla", "turing", …) restrict candidate
        // records to articles whose declared subject (or source-path slug)
        // matches. Without this gate, the n-gram variant in the candidate
        // list absorbs records from every article whose parser glued the
        // same surface with whitespace. Multi-word subjects bypass the
        // filter, and records whose article or source path is unavailable
        // are kept.
        string subjLower = subject.Trim().ToLowerInvariant();
        // An empty or whitespace-only subject skips the article filter, as does any subject
        // containing a space.
        if (subjLower.Length > 0 && subjLower.IndexOf(' ') < 0)
        {
            // Only reached for single-word subjects; a null Articles store keeps every row, as the
            // article is unavailable.
            rows = rows.Where(r => ArticleSubjectOrSlugMatches(r.ArticleId, subjLower, ctx.Articles, ctx.Vocab)).ToList();
        }

        rows = ReasonerKeys.ExcludeCompetingSenses(rows, subject, ctx.Compounds, ctx.Articles);

        // Rows are matched against overfire signatures by article, sentence, lowercased verb and
        // object head.
        var polyOverfire = CorpusAnalytics.PolysubjectOverfire(ctx.Store);
        rows = rows.Where(r =>
        {
            var objK = ComparatorHelpers.ObjHeadKey(r);
            var sig = new PolysubjectSignature(r.ArticleId, r.SentenceIdx, r.Verb.ToLowerInvariant(), objK);
            return !polyOverfire.Contains(sig);
        }).ToList();

        // Object heads the subject HAS in its own rows; an ISA row naming one of these is dropped
        // below.
        var localHas = new HashSet<string>();
        foreach (var r in rows)
            if (r.Relation == TripleRelation.Has) localHas.Add(ComparatorHelpers.ObjHeadKey(r));

        var corpusHasDominant = CorpusAnalytics.HasDominantHeads(ctx.Store);
        var genericHeads = CorpusAnalytics.GenericIsaHeads(ctx.Store);
        var categoryHeads = CorpusAnalytics.CategoryIsaHeads(ctx.Store);
        var headUpperRatio = CorpusAnalytics.IsaHeadUpperRatio(ctx.Store);
        // Corpus-wide kinship-dominant heads (greatgrandfather, grandfather,
        // grandson, …). Suppressed as ISA targets for upper-dominant
        // subjects; non-upper subjects skip this check entirely.
        var kinshipHeads = CorpusAnalytics.KinshipIsaHeads(ctx.Store);

        // Counts distinct sentences per ISA head, keyed by (ArticleId, SentenceIdx), so two rows
        // from one sentence count as one support.
        var isaSupport = new Dictionary<string, HashSet<(uint, uint)>>();
        foreach (var r in rows)
        {
            if (r.Relation != TripleRelation.IsA) continue;
            var head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            if (!isaSupport.TryGetValue(head, out var set))
            {
                set = new HashSet<(uint, uint)>();
                isaSupport[head] = set;
            }
            set.Add((r.ArticleId, r.SentenceIdx));
        }

        int nTotal = 0, nUpper = 0;
        foreach (var r in rows)
        {
            nTotal++;
            if (r.Subj.Surface.Length > 0 && char.IsUpper(r.Subj.Surface[0])) nUpper++;
        }
        // Upper-dominant means at least half the surviving rows have a capitalised subject
        // surface, e.g. 3 of 6 passes, 2 of 5 does not. With no rows it is false.
        bool subjIsUpperForFilter = nTotal > 0 && (double)nUpper / nTotal >= 0.5;

        rows = rows.Where(r =>
        {
            if (r.Relation != TripleRelation.IsA) return true;
            var head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) return true;
            if (localHas.Contains(head)) return false;                         // honest IS answer
            if (corpusHasDominant.Contains(head)) return false;                // kinship/local-title misparse
            if (genericHeads.Contains(head)) return false;                     // pronoun-subject placeholder
            // Kinship gate: upper-dominant subjects drop kinship heads as
            // ISA targets.
            if (subjIsUpperForFilter && kinshipHeads.Contains(head)) return false;
            // With six or more rows the subject is well attested, so only recognised category
            // heads survive; below six this check is skipped.
            if (!categoryHeads.Contains(head) && nTotal >= 6) return false;
            if (headUpperRatio.TryGetValue(head, out var upperRatio))
            {
                // For capitalised subjects a head whose corpus ISA subjects are under 30%
                // capitalised is dropped; heads absent from the ratio map skip this check.
                if (subjIsUpperForFilter && upperRatio < 0.30) return false;   // honest 'X is Y' for upper subjects
            }
            // Six or more rows need a head supported by two distinct sentences; fewer rows need
            // one, which every remaining ISA row already has.
            int minArticles = nTotal < 6 ? 1 : 2;
            if (!isaSupport.TryGetValue(head, out var support) || support.Count < minArticles) return false;
            return true;
        }).ToList();

        // Synthesize inferred At/Loc ancestor-membership rows so
        // cross-article inheritances reach the reasoner alongside direct
        // At/Loc rows.
        var inferred = AtLocAncestors.Build(ctx.Store, rows);
        // Inferred rows are appended after all filtering, so they never go through the dedup or
        // ISA gates.
        rows.AddRange(inferred);

        // The display name comes from the first candidate key; with no candidates it is built from
        // an empty key.
        var pretty = ReasonerKeys.PrettyKey(candidates.Count > 0 ? candidates[0] : string.Empty, ctx.Vocab, ctx.Compounds, ctx.Entities);
        return new SubjectFacts(subject, pretty, candidates, rows);
    }

    // A row qualifies for the single-word subject filter when any of the
    // following holds:
    //   • The record's article has the subject as its declared subject
    //     surface.
    //   • The article's source-path slug starts with the subject
    //     ("lord_kelvin.txt" passes for "lord").
    //   • The article or its source path is unavailable.
    private static bool ArticleSubjectOrSlugMatches(uint articleId, string subjLower, ArticleStore? articles, Vocab.Vocab vocab)
    {
        var art = articles?.Get(articleId);
        if (art is null) return true;
        // Article's declared subject is a vocab surface id; resolve to the
        // surface text and compare to the single-word query.
        var subjId = art.Subject.SurfaceId;
        // Guards against a surface id outside the vocabulary before resolving it.
        if (subjId < vocab.Count
            && string.Equals(vocab.Surface(subjId), subjLower, StringComparison.Ordinal))
            return true;
        var src = art.Source ?? string.Empty;
        // A missing or empty source path keeps the row.
        if (src.Length == 0) return true;
        // Take the filename component, drop directory and extension,
        // then compare to subjectLower with startsWith semantics so
        // 'lord_kelvin.txt' matches 'lord' too.
        int slash = src.LastIndexOf('/');
        string fname = slash < 0 ? src : src.Substring(slash + 1);
        var slugLower = fname.ToLowerInvariant();
        int dot = slugLower.IndexOf('.');
        // Cuts at the first dot, so "a.b.txt" becomes "a"; a leading dot leaves the name whole.
        if (dot > 0) slugLower = slugLower.Substring(0, dot);
        return slugLower.StartsWith(subjLower, StringComparison.Ordinal);
    }
}
