using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.External.Snapshot;

/// <summary>
/// The <see cref="ITier1Reader"/> over one decrypted Tier-1 snapshot: its version and stores,
/// with triple lookups answered from the articles' triples.
/// </summary>
public sealed class Tier1SnapshotReader : ITier1Reader
{
    public Tier1SnapshotReader(
        string version,
        Brabevex.Engine.Vocab.Vocab vocab,
        EntityStore entities,
        ArticleStore articles,
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        NgramOracle ngrams)
    {
        ArgumentNullException.ThrowIfNull(version);
        SnapshotVersion = version;
        Vocab = vocab;
        Entities = entities;
        Articles = articles;
        Grammar = grammar;
        Ngrams = ngrams;
    }

    public string SnapshotVersion { get; }
    public Brabevex.Engine.Vocab.Vocab Vocab { get; }
    public ArticleStore Articles { get; }
    public EntityStore Entities { get; }
    public Brabevex.Engine.Substrate.GrammarTriples.Store Grammar { get; }
    public NgramOracle Ngrams { get; }

    /// <summary>
    /// True when an article holds a triple with this subject and relation and this object
    /// (a null <paramref name="obj"/> asks for a triple without an object).
    /// </summary>
    public bool ContainsTriple(TokenId subject, TripleRelation relation, TokenId? obj)
    {
        foreach (var article in Articles.All)
        {
            foreach (var t in article.Triples)
            {
                if (t.Relation != relation || !Is(t.Subject, subject)) continue;
                if (obj is null ? t.Object is null : t.Object is { } o && Is(o, obj.Value))
                    return true;
            }
        }
        return false;
    }

    private bool Is(TripleEntity entity, TokenId token) =>
        Vocab.TryGetId(entity.Surface.ToLowerInvariant(), out var id)
        && id == token.SurfaceId
        && entity.SenseId == token.SenseId;
}
