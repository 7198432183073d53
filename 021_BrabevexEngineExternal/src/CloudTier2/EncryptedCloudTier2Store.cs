using System.IO;

using Brabevex.Engine.Persist;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Vocab;

using GrammarStore = Brabevex.Engine.Substrate.GrammarTriples.Store;
using CodeStore = Brabevex.Engine.Substrate.CodeGraph.Store;
using BridgeStore = Brabevex.Engine.Substrate.Bridge.Store;

namespace Brabevex.Engine.External.CloudTier2;

/// <summary>Tier 2 snapshot store backed by an encrypted cloud blob. Loads on open
/// (empty stores when no blob exists yet); calls to add articles are held
/// in memory until <see cref="FlushAsync"/> is awaited, which writes the
/// encrypted snapshot back to the backend conditional on the cached ETag.</summary>
public sealed class EncryptedCloudTier2Store : ITier2Store, IAsyncDisposable
{
    private readonly ICloudTier2Backend _backend;
    private readonly string _accountId;
    private readonly byte[] _key;

    private readonly Vocab.Vocab _vocab;
    private readonly EntityStore _entities;
    private readonly ArticleStore _articles;
    private readonly CompoundStore _compounds;
    private readonly GrammarStore _grammar;
    private readonly SensePreferenceStore _preferences;
    private readonly NgramOracle _ngrams;
    private readonly SeenSources _seen;
    private readonly FactStrengthStore _strengths;
    private readonly CodeStore _code;
    private readonly BridgeStore _bridge;
    private readonly ToolRegistry _tools;
    private readonly ToolSpecStore _toolSpecs;
    private readonly QuantityStore _quantities;

    private string? _etag;
    /// <summary>
    /// This is the preference-store version at the last flush or at open, and is compared with the
    /// live version to detect unflushed preference changes.
    /// </summary>
    private ulong _flushedPrefsVersion;
    private bool _disposed;
    // Hot-path mutations (AddArticle) set _dirty without locking. The mutable
    // fields are therefore not thread-safe; callers serialize mutations with
    // FlushAsync (or with each other).
    private bool _dirty;

    // Soft cap on the snapshot's approximate size. Only AddArticle is gated,
    // and the gate re-runs on every Add. Default = unbounded (long.MaxValue).
    private long _capBytes = long.MaxValue;

    private EncryptedCloudTier2Store(
        ICloudTier2Backend backend, string accountId, byte[] key,
        Vocab.Vocab vocab, EntityStore entities, ArticleStore articles,
        CompoundStore compounds, GrammarStore grammar,
        SensePreferenceStore preferences, NgramOracle ngrams, SeenSources seen,
        FactStrengthStore strengths, CodeStore code, BridgeStore bridge,
        ToolRegistry tools, ToolSpecStore toolSpecs, QuantityStore quantities,
        string? etag, long capBytes)
    {
        _backend = backend;
        _accountId = accountId;
        _key = key;
        _vocab = vocab;
        _entities = entities;
        _articles = articles;
        _compounds = compounds;
        _grammar = grammar;
        _preferences = preferences;
        _ngrams = ngrams;
        _seen = seen;
        _strengths = strengths;
        _code = code;
        _bridge = bridge;
        _tools = tools;
        _toolSpecs = toolSpecs;
        _quantities = quantities;
        // This sets the baseline, so preferences loaded from the snapshot do not count as a
        // pending change.
        _flushedPrefsVersion = preferences.Version;
        _etag = etag;
        _capBytes = capBytes;
    }

    /// <summary>Soft cap (bytes) enforced on <see cref="AddArticle" />. When the
    /// projected size would exceed the cap, AddArticle throws
    /// <see cref="Tier2StorageCapException" /> rather than letting the store
    /// grow unbounded. Can also be set after construction. Default
    /// = <see cref="long.MaxValue" /> (unbounded).</summary>
    public long StorageCapBytes { get => _capBytes; set => _capBytes = value; }

    /// <summary>Open a cloud Tier 2 store for an account. If a blob exists, decrypts
    /// it and loads the persistent state; if not, opens with empty stores ready for
    /// fresh ingestion. Caller MUST await <see cref="DisposeAsync" /> (or
    /// <see cref="FlushAsync" />) to commit pending changes.</summary>
    public static async Task<EncryptedCloudTier2Store> OpenAsync(ICloudTier2Backend backend, string accountId, byte[] key, CancellationToken ct = default,
        long capBytes = long.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(key);
        // AES-256-GCM takes a 256-bit key, so any other length is rejected before the backend is
        // read.
        if (key.Length != 32) throw new ArgumentException("Key must be 32 bytes (AES-256-GCM).", nameof(key));

        Tier2BlobRead? read = await backend.ReadAsync(accountId, ct).ConfigureAwait(false);
        // When no blob exists, the stores start empty and the ETag is null, so the first flush
        // creates the blob rather than overwriting one.
        if (read == null)
            return new EncryptedCloudTier2Store(backend, accountId, key, new Vocab.Vocab(), new EntityStore(), new ArticleStore(),
                new CompoundStore(), new GrammarStore(), new SensePreferenceStore(), new NgramOracle(), new SeenSources(),
                new FactStrengthStore(), new CodeStore(), new BridgeStore(), new ToolRegistry(), new ToolSpecStore(), new QuantityStore(), null, capBytes);

        // Decryption runs before any parsing; a wrong key or a damaged blob makes OpenAsync throw,
        // and no store is returned.
        using var plainStream = new MemoryStream(AesGcmCrypto.Decrypt(read.Bytes, key));
        var snapshot = BinarySnapshot.Read(plainStream);

        return new EncryptedCloudTier2Store(backend, accountId, key,
            snapshot.Vocab, snapshot.Entities, snapshot.Articles, snapshot.Compounds, snapshot.Grammar,
            snapshot.Preferences, snapshot.Ngrams, snapshot.Seen,
            snapshot.Strengths, snapshot.Code, snapshot.Bridge,
            snapshot.Tools, snapshot.ToolSpecs, snapshot.Quantities, read.ETag, capBytes);
    }

    /// <inheritdoc />
    public Vocab.Vocab Vocab => _vocab;

    /// <inheritdoc />
    public ArticleStore Articles => _articles;

    /// <inheritdoc />
    public EntityStore Entities => _entities;

    /// <inheritdoc />
    public CompoundStore Compounds => _compounds;

    /// <inheritdoc />
    public GrammarStore Grammar => _grammar;

    /// <inheritdoc />
    public SensePreferenceStore SensePreferences => _preferences;

    /// <inheritdoc />
    public NgramOracle Ngrams => _ngrams;

    /// <inheritdoc />
    public SeenSources SeenSources => _seen;

    /// <inheritdoc />
    public FactStrengthStore FactStrengths => _strengths;

    /// <inheritdoc />
    public CodeStore Code => _code;

    /// <inheritdoc />
    public BridgeStore Bridge => _bridge;

    /// <inheritdoc />
    public ToolRegistry Tools => _tools;

    /// <inheritdoc />
    public ToolSpecStore ToolSpecs => _toolSpecs;

    /// <inheritdoc />
    public QuantityStore Quantities => _quantities;

    /// <inheritdoc />
    public void AddArticle(Article article)
    {
        ArgumentNullException.ThrowIfNull(article);

        // Estimate the post-Add size before mutating, so a single Add cannot
        // blow past the cap. The estimate uses the same per-triple /
        // per-impression constants as ApproximateSizeBytes.
        long projected = ApproximateSizeBytes()
            + (article.Triples.Count * 120L)
            + (article.Graph.Unigrams.Count * 32L)
            + (article.Graph.Bigrams.Count * 32L)
            + (article.Graph.Trigrams.Count * 32L);
        // The check is strictly greater-than, so an Add that lands exactly on the cap succeeds.
        // For example, with a cap of 1000, a store of 700 and an article with 2 triples and 3
        // unigrams gives 700 + 240 + 96 = 1036, which throws.
        if (projected > _capBytes)
            throw new Tier2StorageCapException(_accountId, projected, _capBytes);

        // The article is added only after the cap check passes, so a rejected article leaves the
        // store and _dirty unchanged.
        _articles.Add(article);
        _dirty = true;
    }

    /// <summary>Approximate byte size of the persistent state — vocab names,
    /// article triples and ngram impressions. Used by callers to track growth.</summary>
    public long ApproximateSizeBytes()
    {
        // Vocab: ~64 B per name.
        long size = _vocab.Count * 64L;

        // Articles: ~120 B per triple plus 32 B per ngram impression.
        foreach (var a in _articles.All)
        {
            // Each triple counts as 120 B and each unigram, bigram or trigram as 32 B. These
            // constants must match the projection in AddArticle, or the cap check and the reported
            // size will disagree.
            size += a.Triples.Count * 120L;
            size += a.Graph.Unigrams.Count * 32L;
            size += a.Graph.Bigrams.Count * 32L;
            size += a.Graph.Trigrams.Count * 32L;
        }

        return size;
    }

    /// <summary>Encrypt and write the current state to the backend if anything changed
    /// since the last flush. The write is conditional on the cached ETag.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // Preference changes are tracked by version rather than by _dirty, so a preference change
        // alone still triggers a write; with neither changed, no backend call is made.
        if (!_dirty && _preferences.Version == _flushedPrefsVersion) return;

        var prefsVersion = _preferences.Version;
        using var ms = new MemoryStream();
        // No induced constituent grammar is persisted here.
        BinarySnapshot.Write(ms, _vocab, _entities, _articles, _compounds, _grammar, _preferences, _ngrams, _seen, _strengths, _code, _bridge, _tools, _toolSpecs, _quantities, null);
        var encrypted = AesGcmCrypto.Encrypt(ms.ToArray(), _key);

        // Passing the cached ETag makes the write conditional: the backend is expected to reject
        // it if the stored blob changed since it was read or last written. A null ETag (no blob at
        // open) is a create-only write.
        _dirty = false;
        string? newEtag;
        try { newEtag = await _backend.WriteAsync(_accountId, encrypted, _etag, ct).ConfigureAwait(false); }
        catch { _dirty = true; throw; }
        // The new ETag is kept only after a successful write; if WriteAsync throws, _dirty is set
        // again and the preference version stays as it was, so the next flush retries the changes.
        _etag = newEtag;
        // This uses the version captured before serialization, so a preference change made during
        // the await stays pending for the next flush.
        _flushedPrefsVersion = prefsVersion;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // _disposed is set even when the flush throws, so a second DisposeAsync does not retry and
        // any unflushed changes are lost.
        try { await FlushAsync().ConfigureAwait(false); }
        finally { _disposed = true; }
    }
}
