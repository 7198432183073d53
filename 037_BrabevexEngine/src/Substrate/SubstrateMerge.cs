using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// The cross-tier fold: absorb a Tier-1 substrate (grammar triples + vocab + entities + articles)
/// INTO the process's existing one, remapping token ids where they differ and skipping articles
/// that are already present.
/// <para>A vocab token with no known class in the target adopts the source's class, gender,
/// verb-form flag and lemma; feature flags are OR-ed in, and a kind bucket is filled in only where
/// the target has none.</para></summary>
public static class SubstrateMerge
{
    /// <summary>Absorb <paramref name="tier1"/> into the engine objects. Grammar is merged first;
    /// when the Tier-1 vocab is empty nothing else is folded. Otherwise the vocab is folded and its
    /// id map remaps entities and articles onto the engine's own interned ids. Articles whose id is
    /// already present are skipped, so re-merging a snapshot adds no articles.
    /// <para>When <paramref name="oracle"/> is supplied, the ids of the articles actually added are
    /// reported to it.</para></summary>
    public static Result MergeTier1Into(Vocab.Vocab vocab, ArticleStore articles, EntityStore entities,
        GrammarTriples.Store grammar, ITier1Reader tier1, NgramOracle? oracle = null)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(tier1);

        // 1. Grammar first.
        int grammarMerged = grammar.MergeFrom(tier1.Grammar);

        // 2. Vocab, carrying POS over. An empty Tier-1 vocab leaves nothing else to fold.
        var sourceVocab = tier1.Vocab;
        if (sourceVocab.Count == 0) return new(grammarMerged, 0, 0, 0);
        int vocabMerged = 0;
        // The array is indexed by source surface id; a source with N tokens maps ids 0..N-1.
        var idMap = new uint[sourceVocab.Count];   // Tier-1 surface id → target surface id.
        for (uint i = 0; i < sourceVocab.Count; i++)
        {
            uint mapped = vocab.InternWithDisplay(sourceVocab.Surface(i), sourceVocab.Display(i));
            idMap[i] = mapped;
            // Class, gender, verb form and lemma travel together, so a token that already has a
            // class keeps all four from the target.
            if (vocab.Class(mapped) == OpClass.Unknown)
            {
                // Class known wins: a token with no class adopts the source's.
                vocab.SetClass(mapped, sourceVocab.Class(i));
                vocab.SetGender(mapped, sourceVocab.GenderOf(i)); // gendered-pronoun row — carried with the class.
                vocab.SetVerbForm(mapped, sourceVocab.IsVerbForm(i));
                var lem = sourceVocab.Lemma(i);
                // An empty source lemma leaves any existing target lemma in place.
                if (lem.Length > 0) vocab.SetLemma(mapped, lem);
                vocabMerged++;
            }
            if (sourceVocab.Features(i) != 0) vocab.OrFeatures(mapped, sourceVocab.Features(i));
            var bucket = sourceVocab.KindBucket(i);
            // A kind bucket is only written where the target has none, so the first non-empty
            // value stays.
            if (bucket is not null && bucket.Length > 0 && string.IsNullOrEmpty(vocab.KindBucket(mapped)))
                vocab.SetKindBucket(mapped, bucket);
        }

        // 3. Entities — before articles.
        int entitiesMerged = 0;
        foreach (var e in tier1.Entities.All)
        {
            var canonical = RemapToken(e.Canonical, idMap);
            var id = entities.Register(canonical);
            foreach (var alias in e.Aliases)
            {
                var a = RemapToken(alias, idMap);
                // An alias that already resolves to any entity is not rebound, so the target's
                // existing binding wins.
                if (!entities.Resolve(a).HasValue) // first binding wins
                    entities.AddAlias(id, a);
            }
            // Every source entity is counted, even when Register returns an id that already
            // existed.
            entitiesMerged++;
        }

        // 4. Articles (duplicates skipped), tokens remapped.
        int articlesMerged = 0;
        List<uint>? freshArticleIds = oracle is null ? null : [];
        foreach (var a in tier1.Articles.All)
        {
            // Presence is decided by article id alone; an article with the same id but different
            // content is not merged.
            if (articles.Get(a.Id) is not null) continue; // already present — skipped.
            var remapped = new Article
            {
                Id = a.Id,
                Source = a.Source,
                Subject = RemapToken(a.Subject, idMap),
                LeadTokens = a.LeadTokens.Select(t => RemapToken(t, idMap)).ToArray(),
                Quality = a.Quality,
                SentenceCount = a.SentenceCount,
                Origin = a.Origin, // minted-versus-sourced (invariant #1) travels with the article.
            };
            // Graph token ids are remapped through the same map, so the article's counts line up
            // with the target vocab.
            remapped.Graph.AddRemappedFrom(a.Graph, t => RemapToken(t, idMap));
            foreach (var t in a.Triples) remapped.Triples.Add(t); // triples are copied as they are.
            articles.Add(remapped);
            freshArticleIds?.Add(remapped.Id);
            articlesMerged++;
        }
        // The oracle is told only when something was actually added, and only about the new ids.
        if (freshArticleIds is not null && freshArticleIds.Count > 0)
            oracle!.MarkFolded(freshArticleIds);

        return new(grammarMerged, vocabMerged, entitiesMerged, articlesMerged);
    }

    private static TokenId RemapToken(TokenId t, uint[] idMap)
    {
        // Ids outside the source vocab keep their value unchanged; the sense id is always carried
        // over.
        if (t.SurfaceId >= idMap.Length) return t; // beyond the mapped range: same value.
        return TokenId.From(idMap[t.SurfaceId], t.SenseId);
    }

    /// <summary>Merge counts of <see cref="MergeTier1Into"/>.</summary>
    public readonly record struct Result(int Grammar, int Vocab, int Entities, int Articles);
}
