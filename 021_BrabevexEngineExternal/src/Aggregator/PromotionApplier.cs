using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.External.Aggregator;

/// <summary>
/// Turns a vetted batch of <see cref="PromotionCandidate"/>s into
/// fact-bearing <see cref="Article"/>s.
///
/// Each promotion becomes a single <see cref="Triple"/> appended to a
/// per-subject <see cref="Article"/>. New articles carry
/// Source = "aggregator:&lt;subject&gt;" and
/// SourceTag = SourceClass.HumanAuthored.
///
/// Caller supplies a mutable Vocab / EntityStore / ArticleStore set and
/// calls <see cref="Apply"/> per vetted batch.
/// </summary>
public sealed class PromotionApplier
{
    private readonly Vocab.Vocab _vocab;
    private readonly EntityStore _entities;
    private readonly ArticleStore _articles;

    // Subject surface → Article so multiple promotions for the same subject
    // share one fact ledger instead of producing a per-promotion shell.
    private readonly Dictionary<string, Article> _bySubject = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This value is overwritten in the constructor and is only a placeholder.
    /// </summary>
    private uint _nextArticleId = 1;

    public PromotionApplier(Vocab.Vocab vocab, EntityStore entities, ArticleStore articles)
    {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(articles);
        _vocab = vocab;
        _entities = entities;
        _articles = articles;

        // Reserve IDs beyond what's already in the store — caller may
        // have hydrated articles; we don't want collision.
        _nextArticleId = (uint)(articles.Count + 1);
    }

    /// <summary>
    /// Apply each qualifying promotion: look up (or create) the per-
    /// subject article, append the discovered triple, leave the change
    /// in-memory for the caller's next persist cycle. Returns the number
    /// of triples actually appended (new facts; duplicates no-op).
    /// </summary>
    public int Apply(IEnumerable<PromotionCandidate> promotions)
    {
        ArgumentNullException.ThrowIfNull(promotions);
        var appended = 0;
        foreach (var p in promotions)
            if (Apply(p))
                appended++;
        return appended;
    }

    /// <summary>
    /// Apply canonicalization promotions — "alias is the same entity as
    /// canonical." Routed through <see cref="EntityStore.AddAliasOverride"/>.
    /// Empty surfaces, self-aliases and aliases that already resolve to
    /// the canonical entity are skipped. Returns the number of overrides
    /// recorded.
    /// </summary>
    public int ApplyAliases(IEnumerable<AliasPromotion> aliases)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        int applied = 0;
        foreach (var a in aliases)
        {
            // Null surfaces are treated as empty and skipped, rather than throwing.
            var canonicalSurface = (a.Canonical ?? string.Empty).Trim();
            var aliasSurface     = (a.Alias     ?? string.Empty).Trim();
            if (canonicalSurface.Length == 0 || aliasSurface.Length == 0)
                continue;
            // Self-aliases are caught with a case-insensitive match, the same rule used for the
            // lowercased intern keys.
            if (string.Equals(canonicalSurface, aliasSurface, StringComparison.OrdinalIgnoreCase))
                continue;

            // The lowercase form is the intern key, and the trimmed original is kept as the
            // display text.
            var canonicalTok = TokenId.From(_vocab.InternWithDisplay(canonicalSurface.ToLowerInvariant(), canonicalSurface));
            var aliasTok     = TokenId.From(_vocab.InternWithDisplay(aliasSurface.ToLowerInvariant(),     aliasSurface));

            // Register is called before Resolve so the canonical side always has an entity to
            // point the alias at.
            var canonicalEid = _entities.Register(canonicalTok);

            // Idempotent: skip if the alias already resolves to the
            // same entity.
            var existing = _entities.Resolve(aliasTok);
            // An alias already mapped to the same canonical entity is not counted again, so repeat
            // runs return 0.
            if (existing.HasValue && existing.Value == canonicalEid)
                continue;

            _entities.AddAliasOverride(canonicalEid, aliasTok);
            applied++;
        }
        return applied;
    }

    private bool Apply(PromotionCandidate promotion)
    {
        var subjectSurface = (promotion.Subject ?? string.Empty).Trim();
        // A subject that is blank after trimming is dropped and not counted.
        if (subjectSurface.Length == 0) return false;

        // Intern the subject + ensure it has an entity id.
        var subjectTok = TokenId.From(_vocab.InternWithDisplay(subjectSurface.ToLowerInvariant(), subjectSurface));
        _entities.Register(subjectTok);

        var article = ResolveArticle(subjectSurface, subjectTok);

        // Skip promotions whose triple is already in the article — keeps
        // re-runs of the same threshold-passing set from inflating the
        // ledger.
        foreach (var existing in article.Triples)
        {
            // The match uses the untrimmed promotion.Object against the stored trimmed surface. A
            // null object matches a triple whose Object is null.
            if (existing.Relation == promotion.Relation &&
                string.Equals(existing.Verb, promotion.Verb, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.Object?.Surface, promotion.Object, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        TripleEntity? obj = null;
        // Whitespace-only objects pass this check and are stored trimmed.
        if (!string.IsNullOrEmpty(promotion.Object))
        {
            var objSurface = promotion.Object.Trim();
            var objTok = TokenId.From(_vocab.InternWithDisplay(objSurface.ToLowerInvariant(), objSurface));
            _entities.Register(objTok);
            obj = new TripleEntity(objSurface);
        }

        article.Triples.Add(new Triple
        {
            Subject = new TripleEntity(subjectSurface),
            Relation = promotion.Relation,
            Verb = promotion.Verb,
            Object = obj,
        });

        return true;
    }

    private Article ResolveArticle(string subjectSurface, TokenId subjectTok)
    {
        // The cache key ignores case, so "Paris" and "paris" share one article.
        if (_bySubject.TryGetValue(subjectSurface, out var cached))
            return cached;

        // Reuse the first article the store already holds for this
        // subject; only create a new one when there is none.
        var wantSource = "aggregator:" + subjectSurface.ToLowerInvariant();
        // Only the first stored article for the subject is used and cached.
        foreach (var existing in _articles.BySubject(subjectTok))
        {
            _bySubject[subjectSurface] = existing;
            return existing;
        }

        var fresh = new Article
        {
            Id = _nextArticleId++,
            Source = wantSource,
            Subject = subjectTok,
            LeadTokens = new[] { subjectTok },
            Origin = new SourceTag(SourceClass.HumanAuthored, "tier1-aggregator"),
        };
        // A fresh article always starts with a fixed quality of 0.85.
        fresh.Quality = 0.85f;

        // Replay the subject into the graph so the article is projected
        // (presence of Triples alone doesn't add to the graph).
        fresh.Graph.AddSentence(new[] { subjectTok });

        // The article is added to the store and to the cache together, so later calls find the
        // same instance.
        _articles.Add(fresh);
        _bySubject[subjectSurface] = fresh;
        return fresh;
    }
}
