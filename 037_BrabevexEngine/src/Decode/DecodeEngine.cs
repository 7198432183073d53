/*
 * Turns a prompt into ranked sentences. It parses the prompt with the context's language, resolves
 * the subject, and narrows the subject's articles to those whose stored subject matches. It then
 * keeps only the relation and triple-value terms that those articles contain, and passes
 * everything to a beam search whose token sequences are rendered to text. Compose and
 * ComposeWithSuppression are thin wrappers that return the top entry of the ranked method.
 * DiagnosePrompt repeats the parse, resolve and binding steps without searching, to report which
 * relation terms survive. Respond rewrites a prompt through a Session, decodes it while
 * suppressing sentences already said, and then updates the session's last subject, responses and
 * turn list.
 */
using System.Diagnostics;
using Brabevex.Engine.Compose;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Decode;

/// <summary>
/// Prompt in, sentence out. The full decode pipeline:
///   prompt → ParseQuestion → resolve subject → BuildSeed → BeamSearch → TokenRender.
/// Each phase is a small static class.
/// Pure function: nothing loaded or mutated at query time.
/// </summary>
public static class DecodeEngine
{
    /// <summary>
    /// Bundles the stores and the language seam that every entry point reads. Triples may be null
    /// and is only consulted when knobs.TripleAnchor is set.
    /// </summary>
    public sealed record Context(
        Brabevex.Engine.Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        NgramOracle NgramOracle,
        ILanguage Language,
        GrammarTriples.Store? Triples = null);

    /// <summary>
    /// Passes a fresh, empty suppression set, so no sentence is excluded, and returns the best
    /// result or null.
    /// </summary>
    public static ComposeResult? Compose(
        Context ctx,
        string prompt,
        ComposerKnobs knobs)
    {
        return ComposeWithSuppression(ctx, prompt, knobs,
            new System.Collections.Generic.HashSet<ulong>());
    }

    public static ComposeResult? ComposeWithSuppression(
        Context ctx,
        string prompt,
        ComposerKnobs knobs,
        IReadOnlySet<ulong> suppress)
    {
        // Asks for a single result and turns an empty list into null, whichever phase produced the
        // emptiness.
        var results = ComposeRankedWithSuppression(ctx, prompt, knobs, suppress, maxResults: 1);
        return results.Count > 0 ? results[0] : null;
    }

    /// <summary>
    /// Returns up to maxResults results in the order RunBeamSearchRanked gives them. Only null
    /// arguments throw. Every later failure (no parse, no subject, no seed, no view, no usable
    /// article, no beam) returns an empty array.
    /// </summary>
    public static IReadOnlyList<ComposeResult> ComposeRankedWithSuppression(
        Context ctx,
        string prompt,
        ComposerKnobs knobs,
        IReadOnlySet<ulong> suppress,
        int maxResults)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(knobs);
        ArgumentNullException.ThrowIfNull(suppress);

        var empty = Array.Empty<ComposeResult>();
        // Timing starts here so that the elapsed figure covers parsing, resolution, scoring setup
        // and beam search.
        var sw = Stopwatch.StartNew();

        // 1. Parse the prompt — language seam.
        //    Any shape unrecognized → null.
        var question = ctx.Language.ParseQuestion(prompt);
        if (question == null) return empty;

        // 2. Resolve the subject surface against compounds and articles
        //    for this prompt.
        var resolved = SubjectResolver.ResolveSubjectSurfaceWithRetry(
            question.SubjectSurface, ctx.Vocab, ctx.Compounds, ctx.Articles, ctx.NgramOracle);
        if (resolved == null) return empty;
        var (subjectToken, subjectResolvedSurface) = resolved.Value;

        // 3. Extract relation-term ids for scoring downstream. Words from
        //    the original prompt that aren't part of the resolved subject.
        var relationTermIds = BeamScoring.ExtractRelationTermIds(
            question.SubjectSurface, subjectResolvedSurface, ctx.Vocab, ctx.Language);

        // 3.5. Seed from the question shape.
        var seed = SeedBuilder.BuildSeed(question, SeedStrategy.ShapeAware,
            ctx.Vocab, ctx.Compounds, ctx.Articles, ctx.NgramOracle);
        // A null seed aborts decoding, even though the seed may later be replaced by lead tokens.
        if (seed == null) return empty;

        // 4. SubjectView — bound candidate articles for the subject.
        var view = SubjectView.BuildFor(subjectToken, ctx.Articles);
        if (view == null) return empty;

        // 5. Pick source articles for the beam — those whose stored
        //    Subject is the resolved subject.
        IReadOnlyList<(uint ArticleId, float Score)> boundArticles = view.SourceArticles;
        var bindingFiltered = new List<(uint ArticleId, float Score)>();
        foreach (var b in boundArticles)
        {
            var article = ctx.Articles.Get(b.ArticleId);
            // Binding compares the whole TokenId with Equals, whereas LeadOpensOnSubject compares
            // only SurfaceId.
            if (article != null && article.Subject.Equals(subjectToken))
                bindingFiltered.Add((b.ArticleId, b.Score));
        }
        // Fallback when no bound article carries exactly this subject: all view articles are
        // sorted by descending score and capped by knobs.SourceArticles, where 0 means no cap. For
        // example, 7 articles with SourceArticles = 3 give cap 3, and RemoveRange(3, 4) drops the
        // four lowest. The exact-match path above is neither sorted nor capped and keeps the
        // view's order.
        if (bindingFiltered.Count == 0)
        {
            bindingFiltered = boundArticles.ToList();
            // Fallback: take everything the SubjectView collected.
            bindingFiltered.Sort((a, b) => b.Score.CompareTo(a.Score));
            var cap = knobs.SourceArticles == 0 ? bindingFiltered.Count : Math.Min(bindingFiltered.Count, (int)knobs.SourceArticles);
            if (cap < bindingFiltered.Count) bindingFiltered.RemoveRange(cap, bindingFiltered.Count - cap);
        }
        // Reached with an empty list only when the view itself had no source articles.
        if (bindingFiltered.Count == 0) return empty;

        // Materialise Article objects for the scoring helpers — they take
        // a list of (Article, score) tuples.
        var articlesWithScores = new List<(Article Article, float Score)>();
        foreach (var (articleId, score) in bindingFiltered)
        {
            // Ids are looked up again, and any id that no longer yields an article is dropped
            // here.
            var a = ctx.Articles.Get(articleId);
            if (a != null) articlesWithScores.Add((a, score));
        }
        if (articlesWithScores.Count == 0) return empty;

        // Topic anchor: the dominant pronoun across the source articles,
        // only when enabled.
        Brabevex.Engine.Tokens.TokenId? topicAnchor =
            knobs.TopicAnchor ? BeamScoring.DominantPronoun(articlesWithScores, ctx.Vocab, ctx.Language) : null;

        // Keep only relation terms that appear in at least one source
        // article.
        var anchoredRelationIds = new List<uint>();
        foreach (uint id in relationTermIds)
        {
            // A term is kept as soon as any one article's unigram map contains TokenId.From(id,
            // 0). An id repeated in relationTermIds is added once per occurrence.
            TokenId tid = TokenId.From(id, 0);
            foreach (var (art, _) in articlesWithScores)
                if (art.Graph.Unigrams.ContainsKey(tid)) { anchoredRelationIds.Add(id); break; }
        }

        IReadOnlyList<uint> anchoredRelationIdList = anchoredRelationIds.Count > 0
            ? anchoredRelationIds
            : Array.Empty<uint>();

        // Lead path: none when relation terms are anchored; otherwise the
        // lead tokens of the top source article.
        IReadOnlyList<TokenId> leadPath;
        // When at least one relation term is anchored, the lead path stays empty. Otherwise it is
        // the LeadTokens of the first article in the list, which is the highest-scored article
        // only when the fallback sort ran.
        if (anchoredRelationIdList.Count > 0)
        {
            leadPath = Array.Empty<TokenId>();
        }
        else if (articlesWithScores.Count > 0)
        {
            leadPath = articlesWithScores[0].Article.LeadTokens;
        }
        else
        {
            leadPath = Array.Empty<TokenId>();
        }

        // The seed is swapped for at most the first three lead tokens: a 5-token lead gives a
        // 3-token seed, and a 2-token lead gives 2. This can only happen when no relation term is
        // anchored, because otherwise leadPath is empty and the check returns false.
        if (LeadOpensOnSubject(leadPath, subjectToken, subjectResolvedSurface, ctx.Vocab))
        {
            var headServedLeadPath = new List<TokenId>(Math.Min(3, leadPath.Count));
            int headServedLeadCount = Math.Min(3, leadPath.Count);
            for (int i = 0; i < headServedLeadCount; i++) headServedLeadPath.Add(leadPath[i]);
            seed = headServedLeadPath;
        }

        // Relation-term proximity across the source articles.
        var relProx = BeamScoring.ComputeRelationProximity(
            articlesWithScores, anchoredRelationIds, 3u);

        // These empty defaults reach the beam unchanged when the knob is off, when Triples is
        // null, or when no triple value appears in any source article.
        IReadOnlyList<uint> tripleValueIds = Array.Empty<uint>();
        IReadOnlyDictionary<uint, uint> tripleProx = new Dictionary<uint, uint>();
        if (knobs.TripleAnchor)
        {
            var triples = ctx.Triples;
            if (triples != null)
            {
                var tvids = BeamScoring.ExtractTripleValueIds(
                    triples, subjectResolvedSurface, ctx.Vocab, ctx.Language);
                // A triple value only counts if it appears in some source
                // article.
                var anchoredTripleValues = new List<uint>();
                // Uses the same anchoring rule as relation terms: the value must appear as
                // TokenId.From(id, 0) in at least one source article's unigrams.
                foreach (uint id in tvids)
                {
                    TokenId tid = TokenId.From(id, 0);
                    foreach (var (art, _) in articlesWithScores)
                        if (art.Graph.Unigrams.ContainsKey(tid)) { anchoredTripleValues.Add(id); break; }
                }
                if (anchoredTripleValues.Count > 0)
                {
                    tripleValueIds = anchoredTripleValues;
                    tripleProx = BeamScoring.ComputeRelationProximity(
                        articlesWithScores, anchoredTripleValues, 3u);
                }
            }
        }

        // Every scoring input is gathered from the same articlesWithScores list, so proximities
        // and anchors describe the same article set the beam draws from.
        var input = new BeamSearch.Input(
            seed,
            subjectToken,
            topicAnchor,
            leadPath,
            anchoredRelationIdList,
            relProx,
            tripleValueIds,
            tripleProx,
            articlesWithScores,
            knobs);

        var searchContext = new BeamSearch.Context(ctx.Vocab, ctx.Compounds, ctx.Language);
        // The suppression set is passed through unchanged, and maxResults bounds how many ranked
        // beams come back.
        var beams = BeamSearch.RunBeamSearchRanked(input, searchContext, suppress, maxResults);
        if (beams.Count == 0) return empty;

        // Elapsed time is read once before rendering, so every result reports the same figure, and
        // render and trace costs are excluded. At 10 ticks per microsecond, 25,000 ticks become
        // 2,500 µs.
        long elapsedMicroseconds = sw.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond;
        var results = new List<ComposeResult>(beams.Count);
        foreach (var b in beams)
        {
            var text = TokenRender.Render(b.Seq, ctx.Vocab, ctx.Compounds, ctx.Language);
            var trace = BeamHelpers.BeamTokensToTrace(b.Seq, ctx.Vocab, ctx.Compounds);
            results.Add(new ComposeResult(text, (ulong)elapsedMicroseconds, trace));
        }
        return results;
    }

    /// <summary>
    /// Only the first lead token is examined. The check is true when its surface id equals the
    /// subject's, or when the last space-separated word of the lowercased subject surface equals
    /// any word of that token's lowercased surface. For example, subject "Red Fox" with lead
    /// surface "the fox" gives head word "fox", which matches.
    /// </summary>
    private static bool LeadOpensOnSubject(
        IReadOnlyList<TokenId> leadPath,
        TokenId subject,
        string subjectSurface,
        Brabevex.Engine.Vocab.Vocab vocab)
    {
        if (leadPath.Count == 0) return false;
        if (leadPath[0].SurfaceId == subject.SurfaceId) return true;

        var subjectTokens = subjectSurface.Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (subjectTokens.Length == 0) return false;
        string headWordOfSubject = subjectTokens[^1];
        if (headWordOfSubject.Length == 0) return false;

        string leadSurface = vocab.Surface(leadPath[0].SurfaceId).ToLowerInvariant();
        var leadTokens = leadSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var tok in leadTokens)
            if (tok == headWordOfSubject) return true;
        return false;
    }

    /// <summary>
    /// Mirrors parsing, resolution, relation extraction and exact-subject binding, but has no
    /// fallback, sort, cap or beam search. So when Compose would fall back to all view articles,
    /// the source list here is empty and every relation term is reported as filtered out.
    /// </summary>
    public static PromptDiagnostic DiagnosePrompt(Context ctx, string prompt)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);

        var question = ctx.Language.ParseQuestion(prompt);
        if (question == null)
            return new PromptDiagnostic(
                Parsed: false,
                ShapeSubjectSurface: string.Empty,
                ResolvedSubject: null,
                RelationTermsKept: Array.Empty<string>(),
                RelationTermsFilteredOut: Array.Empty<string>());

        var resolved = SubjectResolver.ResolveSubjectSurfaceWithRetry(
            question.SubjectSurface, ctx.Vocab, ctx.Compounds, ctx.Articles, ctx.NgramOracle);
        // Item2 is the resolved subject surface. Relation terms are extracted only when resolution
        // succeeded.
        var relationIds = resolved.HasValue
            ? BeamScoring.ExtractRelationTermIds(
                question.SubjectSurface, resolved.Value.Item2, ctx.Vocab, ctx.Language)
            : new List<uint>();

        var resolvedParts = new List<string>();
        var unresolvedParts = new List<string>();
        if (resolved.HasValue)
        {
            var (subjectToken, _) = resolved.Value;
            var view = SubjectView.BuildFor(subjectToken, ctx.Articles);
            var sourceIds = new List<uint>();
            if (view != null)
            {
                foreach (var (articleId, _) in view.SourceArticles)
                {
                    var article = ctx.Articles.Get(articleId);
                    if (article != null && article.Subject.Equals(subjectToken))
                        sourceIds.Add(articleId);
                }
            }

            // Each term is classified as kept if any exactly bound source article contains it as
            // TokenId.From(id, 0), and as filtered out otherwise.
            foreach (uint id in relationIds)
            {
                var tid = TokenId.From(id, 0);
                string surface = ctx.Vocab.Surface(id);
                bool anchored = false;
                foreach (uint articleId in sourceIds)
                {
                    var article = ctx.Articles.Get(articleId);
                    if (article != null && article.Graph.Unigrams.ContainsKey(tid))
                    {
                        anchored = true;
                        break;
                    }
                }
                (anchored ? resolvedParts : unresolvedParts).Add(surface);
            }
        }
        else
        {
            // With no resolved subject there are no source articles, so every extracted term lands
            // in the filtered-out list.
            foreach (uint id in relationIds)
                unresolvedParts.Add(ctx.Vocab.Surface(id));
        }

        // Parsed is true even when resolution failed; in that case ResolvedSubject is null.
        return new PromptDiagnostic(
            Parsed: true,
            ShapeSubjectSurface: question.SubjectSurface,
            ResolvedSubject: resolved?.Item2,
            RelationTermsKept: resolvedParts,
            RelationTermsFilteredOut: unresolvedParts);
    }

    /// <summary>
    /// Exposes the session rewrite on its own, without decoding. Only ctx is checked here; prompt
    /// and session go straight to the rewriter.
    /// </summary>
    public static string RewriteSessionPrompt(Context ctx, string prompt, Session session)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return PromptRewriter.RewriteWithSession(prompt, session, ctx.Language);
    }

    /// <summary>
    /// Respond to a prompt within a conversation session: rewrite the
    /// prompt with anaphoric resolution from the session history, then
    /// decode.
    /// </summary>
    public static ComposeResult? Respond(
        Context ctx,
        Session session,
        string prompt,
        ComposerKnobs knobs)
    {
        // The method updates the session in place through LastResolvedSubject, RecordResponse and
        // Turns, so calls for one session must run one at a time and in turn order.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(knobs);

        // 1. Session rewrite — expand "it"/"that" anaphoric references.
        string rewritten = PromptRewriter.RewriteWithSession(prompt, session, ctx.Language);

        // 2. Decode, suppressing sentences already said in this session.
        var result = ComposeWithSuppression(ctx, rewritten, knobs, session.SaidSentences);

        // 3. Track the resolved subject so the next rewrite can use it.
        var question = ctx.Language.ParseQuestion(rewritten);
        // Parsing and resolution run a second time on the rewritten prompt, independent of whether
        // decoding succeeded. LastResolvedSubject can therefore advance even when no sentence was
        // produced, and it is left unchanged when the question does not parse or the subject does
        // not resolve.
        if (question != null)
        {
            var resolved = SubjectResolver.ResolveSubjectSurfaceWithRetry(
                question.SubjectSurface, ctx.Vocab, ctx.Compounds, ctx.Articles, ctx.NgramOracle);
            if (resolved != null)
                session.LastResolvedSubject = resolved.Value.Item2;
        }

        // 4. Record the response in the session.
        if (result != null)
            session.RecordResponse(result.Text, ctx.Language);

        // 5. Record the turn.
        session.Turns.Add(new Turn
        {
            Index = session.Turns.Count,
            Intent = "Query",
            Prompt = prompt,
            Response = result?.Text ?? string.Empty
        });

        // Each Turn takes its Index from Turns.Count before the add, so turns appended only here
        // are numbered 0, 1, 2 in order. Each turn stores the original prompt rather than the
        // rewritten one, and an empty Response when decoding gave nothing.
        return result;
    }

}
