using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
namespace Brabevex.Engine.Ingest;

/// <summary>
/// Bulk sense induction over an ingested corpus — the wiring that turns
/// <see cref="SenseDiscovery"/> from a per-word tool into a distillation step.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SenseDiscovery"/> induces a word's senses from its usage contexts. This pass
/// runs it across every content word already seen in the corpus, so senses are
/// distilled <b>from what has been read</b> rather than on request. It is
/// curriculum-free and language-neutral, inheriting <see cref="SenseDiscovery"/>'s
/// corpus-agnosticism.
/// </para>
/// <para>
/// <b>Candidate selection.</b> Only <i>content-bearing</i> surface forms are tried
/// (<see cref="SenseDiscovery.IsContentToken"/>), and only those that occur in at least
/// <c>minContexts</c> contexts of the corpus.
/// </para>
/// </remarks>
public static class SenseDistiller
{
    /// <summary>Distill senses for every content word in the corpus.</summary>
    /// <param name="vocab">Vocabulary (mutated: senses stored).</param>
    /// <param name="articles">The ingested corpus (the pool induction draws on).</param>
    /// <param name="minContexts">
    /// Floor on per-word usage structure: discriminating "what kinds of context arise"
    /// is only meaningful when a word has enough usage structure to partition. This is an
    /// <i>epistemic floor</i> — a word with one distinct context has no discriminable
    /// structure to partition (a singleton cluster) and is too uncommon for a real sense
    /// profile — not a performance batch size.
    /// </param>
    public static DistillReport Distill(Vocab.Vocab vocab, ArticleStore articles, int minContexts = 4)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(articles);

        // Document frequency in the corpus, counted once (one pass over the articles)
        // instead of re-deriving a pool per candidate.
        List<uint> candidates = ContentDocumentFrequency(vocab, articles)
            .Where(kv => kv.Value >= minContexts)
            .Select(kv => kv.Key)
            .OrderBy(surfaceId => surfaceId)
            .ToList();

        // MultiSense is a subset of Stored: only stored words with more than one cluster.
        int stored = 0, multiSense = 0;
        foreach (uint surfaceId in candidates)
        {
            // Only sense category 0 of each surface form is induced here; other categories keep
            // whatever senses they already have.
            var head = TokenId.From(surfaceId, 0);   // headword = primary POS category
            var (_, sds) = SenseDiscovery.DiscoverSenses(head, articles, vocab);
            // No clusters means nothing to store; the word still counts toward Candidates but not
            // toward Stored.
            if (sds.Length == 0) continue;
            // Store when it discriminates (>1 cluster) or when nothing exists yet (the
            // single-sense baseline).
            bool discriminates = sds.Length > 1;
            // A single cluster is stored only as a baseline for a word with no senses yet, so an
            // existing profile is never overwritten by a weaker one-sense result.
            if (!discriminates && vocab.Senses(surfaceId).Count > 0) continue;
            SenseDiscovery.StoreSenses(vocab, surfaceId, sds);
            stored++;
            if (discriminates) multiSense++;
        }
        // Candidates counts every word over the floor, including those skipped above, so Stored
        // can be lower.
        return new DistillReport(Candidates: candidates.Count, Stored: stored, MultiSense: multiSense);
    }

    /// <summary>Surface form → number of contexts that contain it (one corpus pass).</summary>
    static Dictionary<uint, int> ContentDocumentFrequency(Vocab.Vocab vocab, ArticleStore articles)
    {
        var df = new Dictionary<uint, int>();
        var seen = new HashSet<uint>();
        foreach (var article in articles.All)
        {
            // Reset per article so a word repeated inside one article adds 1 to its count, not its
            // occurrence count.
            seen.Clear();
            foreach (var tok in article.Graph.Unigrams.Keys)
            {
                uint surfaceId = tok.SurfaceId;
                // The duplicate check runs before the content test, so each surface form pays for
                // at most one IsContentToken call per article.
                if (!seen.Add(surfaceId)) continue;                  // count a word once per context
                if (!SenseDiscovery.IsContentToken(surfaceId, vocab)) continue;
                // Example: a word in 5 of 9 articles gets 5, which passes the default floor of 4;
                // a word in 3 articles is never a candidate.
                df[surfaceId] = df.TryGetValue(surfaceId, out int c) ? c + 1 : 1;
            }
        }
        return df;
    }

    /// <summary>Result of a <see cref="Distill"/> pass.</summary>
    public sealed record DistillReport(int Candidates, int Stored, int MultiSense)
    {
        /// <summary>True when the pass stored at least one word's senses.</summary>
        public bool DidWork => Stored > 0;
    }
}
