using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// The read-only view of base memory that inference traverses.
/// </summary>
public interface ITier1Reader
{
    /// <summary>
    /// Identifier for the current memory version.
    /// </summary>
    string SnapshotVersion { get; }

    Vocab.Vocab Vocab { get; }
    ArticleStore Articles { get; }
    EntityStore Entities { get; }
    /// <summary>
    /// The grammar-triple store of this memory. See <see cref="GrammarTriples.Store"/>.
    /// The empty reader below exposes an empty store rather than nothing.
    /// </summary>
    Brabevex.Engine.Substrate.GrammarTriples.Store Grammar { get; }
    NgramOracle Ngrams { get; }

    /// <summary>True if the triple (subject, relation, object) exists in this store.</summary>
    bool ContainsTriple(TokenId subject, TripleRelation relation, TokenId? obj);

    /// <summary>
    /// The windowed co-occurrence index the scorer reads, built from whatever this memory
    /// actually holds. A fresh index is built from <see cref="Articles"/> on every read.
    /// </summary>
    IWindowedCooccurrence Windowed
    {
        get
        {
            var w = new WindowedCooccurrence();
            // A fresh index is built on every read, so its cost grows with the article count and
            // callers should keep the result.
            w.BuildFrom(Articles);
            return w;
        }
    }

    /// <summary>Empty instance (for when no base memory is loaded).</summary>
    static ITier1Reader Empty { get; } = new EmptyTier1Reader();

    private sealed class EmptyTier1Reader : ITier1Reader
    {
        /// <summary>
        /// The empty reader answers every triple lookup with false and exposes empty stores, so
        /// callers need no null checks.
        /// </summary>
        public string SnapshotVersion => "empty";
        public Vocab.Vocab Vocab { get; } = new();
        public ArticleStore Articles { get; } = new();
        public EntityStore Entities { get; } = new();
        public Brabevex.Engine.Substrate.GrammarTriples.Store Grammar { get; } = new();
        public NgramOracle Ngrams { get; } = new();
        public bool ContainsTriple(TokenId subject, TripleRelation relation, TokenId? obj) => false;
    }
}
