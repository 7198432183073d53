using Brabevex.Engine.Language;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Causal reasoning utilities over the Grammar Triple store — names the causal
/// direction of subject-action-object triples whose verb is causal ("cause of X",
/// "conclude what follows from Y").
///
/// <para><b>Edge construction (HONEST framing)</b> — a direct causal edge
/// (A → B) is a subject-action-object triple whose verb is in the mined
/// <see cref="ILanguage.CausalVerbs"/> set, indexed BOTH forward (subject →
/// object) for <see cref="DirectEffects"/> and backward (object → subject) for
/// <see cref="DirectCauses"/>. Edge confidence is the count of DISTINCT
/// supporting articles per (causeKey, effectKey) pair, so corpus breadth
/// strengthens recurring evidence and evidence aggregates across articles. What
/// is mined from the corpus is PAIRWISE CO-OCCURRENCE in causal-verb context —
/// an encyclopedic claim that recurs, not a physical-causation discovery.</para>
///
/// <para><b>Pearl causal-depth scoping (load-bearing VALUE)</b> — all shipped
/// causal queries here run on Pearl Level 1: associational co-occurrence
/// (buildable depth), NOT Level 2 interventional do(X) or Level 3
/// counterfactual. <see cref="DirectCauses"/> / <see cref="DirectEffects"/> are
/// L1 answered straight off the store with no ancestral topological recursion.
/// The closures walk L1 edges recursively — still L1. NO L2
/// <c>do(X)</c> operator is built (deferred until L2 has demand). The
/// honest reading is "X co-occurs in causal-verb context with Y", never "X
/// causes Y" — a do-operator answer would be building past demand.</para>
///
/// <para>All operations are PURE STRUCTURAL: confidence-ranked store-index
/// lookups. No synthesis, no LLM (forbidden sinks). The closures are
/// depth-bounded BFS over the direct-edge relation (bounded, not open-ended
/// chained inference).</para>
/// </summary>
public static class CausalReasoner
{
    /// <summary>
    /// A direct causal edge between two entity surfaces, carrying the
    /// recurrence-confidence (distinct supporting-article count) and a
    /// representative supporting article id for the grounded audit.
    /// </summary>
    /// <param name="CauseKey">Structural canonical key of the cause entity.</param>
    /// <param name="CauseDisplay">Readable cause entity surface.</param>
    /// <param name="EffectKey">Structural canonical key of the effect entity.</param>
    /// <param name="EffectDisplay">Readable effect entity surface.</param>
    /// <param name="Support">Distinct supporting-article count — the
    /// recurrence-confidence; corpus breadth from the builder.</param>
    /// <param name="RepArticleId">A representative supporting article for the
    /// grounded audit record.</param>
    public sealed record Edge(
        string CauseKey,
        string CauseDisplay,
        string EffectKey,
        string EffectDisplay,
        int Support,
        uint RepArticleId);

    /// <param name="Store">Triple store (caller-scoped — BAR-TEST-ISOLATION-337;
    /// single active corpus per process by convention).</param>
    /// <param name="Vocab">Substrate vocabulary (term ids + canonical keys).</param>
    /// <param name="Compounds">Compound store (multi-word concept surfaces).</param>
    /// <param name="Entities">Entity store (Wikipedia title surface forms).</param>
    /// <param name="Articles">Article store (surface forms for key derivation).</param>
    /// <param name="NgramOracle">Scored n-gram bigram oracle.</param>
    /// <param name="Language">Language adapter whose <see cref="ILanguage.CausalVerbs"/>
    /// gate the direct-edge construction (empty causal-verb set yields no
    /// edges).</param>
    public sealed record Context(
        Substrate.GrammarTriples.Store Store,
        Vocab.Vocab Vocab,
        Substrate.CompoundStore Compounds,
        Substrate.EntityStore Entities,
        Substrate.ArticleStore Articles,
        Substrate.NgramOracle NgramOracle,
        ILanguage Language);

    /// <summary>
    /// Direct causes of <paramref name="subject"/>, ranked by
    /// recurrence-confidence. Reads the causal-verb subgraph in REVERSE: the
    /// candidate subject keys (synonym-ring / IS-A expansion) match the direct
    /// edge's OBJECT index.
    /// </summary>
    /// <param name="ctx">Reasoner context.</param>
    /// <param name="subject">Subject surface to explain.</param>
    /// <returns>Confidence-ranked direct causes (descending supporting-article
    /// count); empty when no causal-verb evidence binds the subject.</returns>
    public static List<Edge> DirectCauses(Context ctx, string subject)
    {
        // The causes of the subject are the direct edges whose OBJECT is the
        // subject: the shared DirectEdges primitive queried backward.
        return DirectEdges(ctx, subject, backward: true);
    }

    /// <summary>
    /// Direct effects of <paramref name="subject"/>, ranked by
    /// recurrence-confidence. Reads the causal-verb subgraph forward: candidate
    /// subject keys (synonym-ring / IS-A expansion) match the direct edge's
    /// SUBJECT index.
    /// </summary>
    /// <param name="ctx">Reasoner context.</param>
    /// <param name="subject">Subject surface to explain.</param>
    /// <returns>Confidence-ranked direct effects (descending supporting-article
    /// count); empty when no causal-verb evidence binds the subject.</returns>
    public static List<Edge> DirectEffects(Context ctx, string subject)
    {
        return DirectEdges(ctx, subject, backward: false);
    }

    /// <summary>
    /// Transitive cause closure — the finite upstream cause-set of
    /// <paramref name="subject"/>: every entity reachable backward along
    /// causal-verb edges as the cause of some recorded effect, up to
    /// <paramref name="maxDepth"/>. BOUNDED BFS over the direct-edge relation
    /// (bounded query, never iterative chained inference). Pearl Level 1 —
    /// associational closure over co-occurrence edges, not interventional do(X)
    /// or counterfactual.
    /// </summary>
    /// <param name="ctx">Reasoner context.</param>
    /// <param name="subject">Subject surface to explain.</param>
    /// <param name="maxDepth">Hop bound.</param>
    /// <returns>The closure edges, deduplicated by (cause, effect) pair (first
    /// reached wins), in BFS order; empty when no causal-verb evidence binds
    /// the subject.</returns>
    public static List<Edge> CauseClosure(Context ctx, string subject, int maxDepth)
    {
        return Closure(ctx, subject, maxDepth, backward: true);
    }

    /// <summary>
    /// Transitive effect closure — the finite downstream effect-set of
    /// <paramref name="subject"/> along causal-verb edges, up to
    /// <paramref name="maxDepth"/>. BOUNDED BFS (sibling of
    /// <see cref="CauseClosure"/>).
    /// </summary>
    /// <param name="ctx">Reasoner context.</param>
    /// <param name="subject">Subject surface to explain.</param>
    /// <param name="maxDepth">Hop bound.</param>
    /// <returns>The closure edges, deduplicated by (cause, effect) pair (first
    /// reached wins), in BFS order; empty when no causal-verb evidence binds
    /// the subject.</returns>
    public static List<Edge> EffectClosure(Context ctx, string subject, int maxDepth)
    {
        return Closure(ctx, subject, maxDepth, backward: false);
    }

    /// <summary>
    /// Shared BFS behind both closures. With backward it walks cause-ward (the next node is each
    /// edge's cause), otherwise effect-ward. Each depth level issues one DirectEdges lookup per
    /// frontier node, so cost grows with fan-out times maxDepth.
    /// </summary>
    private static List<Edge> Closure(Context ctx, string subject, int maxDepth, bool backward)
    {
        var result = new List<Edge>();
        // A zero or negative hop bound yields an empty closure without touching the store.
        if (maxDepth <= 0) return result;

        // BFS frontier keyed LOWERCASE (compare key discipline) so mixed-case
        // object/subject surfaces converge into one closure level.
        var visitedNodes = new HashSet<string>(StringComparer.Ordinal);
        // Edges are deduplicated by structural key pair, while nodes are deduplicated by
        // lowercased display. Two edges can therefore share a target node but still both be
        // reported.
        var visitedEdges = new HashSet<(string C, string E)>();
        var frontier = new List<string> { subject };
        // The subject is marked visited up front, so a cycle leading back to it does not
        // re-enqueue it. Its edges still appear once, through visitedEdges.
        visitedNodes.Add(subject.ToLowerInvariant());

        // depth counts hops. With maxDepth 2, direct edges of the subject are level 0 and edges of
        // their neighbours are level 1, and nothing further is read.
        for (var depth = 0; depth < maxDepth && frontier.Count > 0; depth++)
        {
            var next = new List<string>();
            foreach (var node in frontier)
            {
                foreach (var edge in DirectEdges(ctx, node, backward))
                {
                    // First reached wins. Because DirectEdges returns edges sorted by support, a
                    // duplicate found later at a deeper level never replaces the earlier copy or
                    // its support.
                    if (!visitedEdges.Add((edge.CauseKey, edge.EffectKey))) continue;
                    result.Add(edge);

                    // The display surface, not the key, becomes the next query node. DirectEdges
                    // then re-expands it through SubjectCandidateKeys, so each hop passes through
                    // the same synonym and IS-A expansion as the original subject.
                    var nextEntity = backward ? edge.CauseDisplay : edge.EffectDisplay;
                    var nextKey = nextEntity.ToLowerInvariant();
                    // An empty display label is never enqueued, which keeps a blank surface from
                    // being queried as a node.
                    if (nextKey.Length > 0 && visitedNodes.Add(nextKey))
                        next.Add(nextEntity);
                }
            }
            frontier = next;
        }
        return result;
    }

    /// <summary>The shared direct-edges primitive: builds the confidence-ranked
    /// DIRECT causal edges of a node. With <paramref name="backward"/> the node
    /// is the EFFECT (candidates match the OBJECT index — i.e. DirectCauses);
    /// otherwise the node is the CAUSE (candidates match the SUBJECT index —
    /// i.e. DirectEffects). Sense-pure, synonym-expanded on the side of the
    /// lookup key, aggregated per (cause,effect) pair by distinct
    /// supporting-article count.</summary>
    private static List<Edge> DirectEdges(Context ctx, string node, bool backward)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var causalVerbs = ctx.Language.CausalVerbs;
        // An empty causal-verb set means no edge can be built, so the method returns early before
        // any key expansion or store query.
        if (causalVerbs.Count == 0)
            return new List<Edge>();

        var candidateKeys = Compare.ReasonerKeys.SubjectCandidateKeys(
            node, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);

        var raw = new List<Substrate.GrammarTriples.Record>();
        // Deduplication is by (subject key, object key, article, sentence). The same triple can be
        // reached under several causal verbs or several candidate keys, and without this check it
        // would be counted more than once. Support counts articles anyway, so this mainly keeps
        // the sense filter's input free of repeats.
        var seen = new HashSet<(string S, string O, uint Article, uint Sent)>();
        foreach (var verb in causalVerbs)
        {
            foreach (var key in candidateKeys)
            {
                var triples = backward
                    ? Reason.GrammarReasoner.QueryAction(ctx.Store, ctx.Vocab, ctx.Language, subjKey: null, verbLemma: verb, objKey: key)
                    : Reason.GrammarReasoner.QueryAction(ctx.Store, ctx.Vocab, ctx.Language, subjKey: key, verbLemma: verb, objKey: null);
                foreach (var t in triples)
                {
                    // Edges need both ends. Subject-only action triples carry no effect and are
                    // skipped.
                    if (t.Obj is null) continue;
                    var sig = (t.Subj.Key(), t.Obj.Key(), t.ArticleId, t.SentenceIdx);
                    if (!seen.Add(sig)) continue;
                    raw.Add(t);
                }
            }
        }
        // Shared sense-purity helper: records of a competing sense of
        // the node are removed.
        raw = Compare.ReasonerKeys.ExcludeCompetingSenses(raw, node, ctx.Compounds, ctx.Articles);

        // Build a direct edge per (cause,effect) entity-key pair; support =
        // DISTINCT supporting-article count (the builder's recurrence-confidence).
        var byPair = new Dictionary<(string Cause, string Effect), (Edge Edge, HashSet<uint> Articles)>();
        foreach (var t in raw)
        {
            var causeKey = t.Subj.Key();
            // Obj is non-null here because null-object records were dropped while collecting.
            var effectKey = t.Obj!.Key();
            var causeDisplay = Compare.ReasonerKeys.PrettyKey(causeKey, ctx.Vocab, ctx.Compounds, ctx.Entities);
            var effectDisplay = Compare.ReasonerKeys.PrettyKey(effectKey, ctx.Vocab, ctx.Compounds, ctx.Entities);
            var pair = (causeKey, effectKey);
            if (!byPair.TryGetValue(pair, out var agg))
            {
                // The representative article is the first supporting article met in raw order.
                // Support starts at 0 and is filled in once aggregation is done.
                agg = (new Edge(causeKey, causeDisplay, effectKey, effectDisplay, 0, t.ArticleId),
                       new HashSet<uint>());
                byPair[pair] = agg;
            }
            // The set counts distinct articles. For example, three sentences from article 7 plus
            // one from article 9 give support 2.
            agg.Articles.Add(t.ArticleId);
        }

        // Records are immutable, so the final support is stamped on with "with". OrderByDescending
        // is a stable sort, so pairs with equal support keep their first-seen order.
        return byPair
            .Select(kv => kv.Value with
            {
                Edge = kv.Value.Edge with { Support = kv.Value.Articles.Count },
            })
            .OrderByDescending(e => e.Edge.Support)
            .Select(e => e.Edge)
            .ToList();
    }
}
