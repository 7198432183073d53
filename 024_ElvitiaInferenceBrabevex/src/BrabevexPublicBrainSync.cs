/*
 * Keeps a local tiered brain store in step with a public host. The constructor sets up one shared
 * HttpClient, optionally with a bearer key and host header, and optionally creates a research
 * fetcher and a delta uploader. PullSnapshotAsync refreshes a Tier 1 snapshot, merges it into the
 * store and records the merged article ids. AfterTurn flushes the store, then uploads newly
 * learned articles and aliases that are not in those skip sets. BuildRespond turns the store,
 * English and the latest snapshot into a respond function, so a pull should come first for the
 * snapshot to be used.
 */
using Brabevex.Engine.Language.English;
using Brabevex.Engine.Delta;
using Brabevex.Engine.External.Delta;
using Brabevex.Engine.External.Research;
using Brabevex.Engine.External.Snapshot;
using Brabevex.Engine.Research;

namespace Elvitia.Inference.Brabevex;

using global::Brabevex.Engine.Substrate;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using global::Brabevex.Engine.Delta;
using global::Brabevex.Engine.External.Delta;
using global::Brabevex.Engine.External.Research;
using global::Brabevex.Engine.External.Snapshot;
using global::Brabevex.Engine.Language.English;
using global::Brabevex.Engine.Research;

/// <summary>
/// Keeps a local brain federated with Brabevex public snapshot / delta hosts for the
/// in-process backend.
/// </summary>
internal sealed class BrabevexPublicBrainSync : IDisposable
{
    /// <summary>
    /// Header sent with client-facing snapshot/deltas/research requests to the Zaltaria host.
    /// </summary>
    public const string ZaltariaHostHeader = "x-elvitia-zaltaria-host";

    private readonly BrabevexPublicBrainOptions _options;
    private readonly HttpClient _http;
    private readonly ITier2Store _store;
    private readonly IDeltaUploader? _uploader;
    /// <summary>
    /// Ids of articles that came from the public snapshot, used as the skip set in AfterTurn so
    /// they are not uploaded back; it is also the lock object guarding both skip sets.
    /// </summary>
    private readonly HashSet<uint> _federatedArticles = new();
    private readonly HashSet<string> _federatedAliases = new();
    /// <summary>
    /// Created on the first pull and reused afterwards; it stays null when snapshot pulling is off.
    /// </summary>
    private Tier1SnapshotLoader? _loader;

    public BrabevexPublicBrainSync(BrabevexPublicBrainOptions options, ITier2Store store)
    {
        _options = options;
        _store = store;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // Trimming and then appending one slash makes relative paths resolve under the base, so
        // "x/api" and "x/api/" both become "x/api/"; without a trailing slash, Uri resolution
        // would replace the last segment.
        _http.BaseAddress = new Uri(options.WebBaseUrl.TrimEnd('/') + "/");
        if (!string.IsNullOrWhiteSpace(options.ZaltariaClientKey))
        {
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.ZaltariaClientKey);
            // The host header is only sent together with a client key.
            _http.DefaultRequestHeaders.TryAddWithoutValidation(ZaltariaHostHeader, "1");
        }

        if (options.AutoResearch)
            Fetcher = new PelberoResearchFetcher();
        if (options.FederatePublicDeltas)
        {
            _uploader = new HttpDeltaUploader(new HttpDeltaUploaderOptions
            {
                BaseUrl = options.WebBaseUrl,
                Token = options.ZaltariaClientKey,
            });
        }
    }

    /// <summary>Update Zaltaria client key on the live HTTP client.</summary>
    public void UpdateClientKey(string? clientKey)
    {
        _options.ZaltariaClientKey = clientKey;
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(clientKey)
            ? null
            : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", clientKey);
        // Removing before re-adding leaves at most one value, and a blank key clears both this
        // header and the authorization.
        _http.DefaultRequestHeaders.Remove(ZaltariaHostHeader);
        if (!string.IsNullOrWhiteSpace(clientKey))
            _http.DefaultRequestHeaders.TryAddWithoutValidation(ZaltariaHostHeader, "1");
    }

    public PelberoResearchFetcher? Fetcher { get; }

    public async Task PullSnapshotAsync(CancellationToken ct)
    {
        if (!_options.PullPublicSnapshot) return;

        _loader ??= new Tier1SnapshotLoader(_http, new Tier1SnapshotLoaderOptions
        {
            BearerToken = _options.ZaltariaClientKey,
        });
        await _loader.RefreshAsync(ct).ConfigureAwait(false);

        var tier1 = _loader.Current;
        // An empty vocabulary counts as no snapshot, so the store is left untouched and no ids are
        // recorded.
        if (tier1.Vocab.Count == 0) return;

        SubstrateMerge.MergeTier1Into(_store.Vocab, _store.Articles, _store.Entities, _store.Grammar, tier1);
        // N-grams are folded after the merge so that merged articles are included.
        _store.Ngrams.FoldNew(_store.Articles);

        lock (_federatedArticles)
        {
            foreach (var a in tier1.Articles.All)
                _federatedArticles.Add(a.Id);
        }

        (_store as EncryptedTier2Store)?.Flush();
    }

    /// <summary>
    /// Runs once per chat turn, after the reply is produced.
    /// </summary>
    public void AfterTurn()
    {
        (_store as EncryptedTier2Store)?.Flush();

        if (_uploader is null) return;
        DeltaBatch batch;
        lock (_federatedArticles)
        {
            var collector = new DeltaCollector(_store);
            // One timestamp serves both collections so they share the same window.
            var batchWindow = DateTimeOffset.UtcNow;
            var skipArticles = (ISet<uint>)_federatedArticles;
            var skipAliases = (ISet<string>)_federatedAliases;
            // Only items with source reliability of at least 75 are collected, capped at 1000 articles and
            // 1000 aliases per turn. Items already in the skip sets are left out.
            var articles = collector.Collect(batchWindow, minReliability: 75, maxBatchSize: 1000, federatedArticleIds: skipArticles);
            var aliases = collector.CollectAliases(batchWindow, minReliability: 75, maxBatchSize: 1000, federatedAliasKeys: skipAliases);
            if (articles.Count == 0 && aliases.Count == 0) return;
            batch = new DeltaBatch(articles, aliases.Count > 0 ? aliases : null);
        }

        // The batch is built under the lock first, so the background upload never reads the shared
        // sets, and the turn does not wait for the network.
        _ = Task.Run(async () =>
        {
            try
            {
                await _uploader.UploadAsync(batch).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort, fire-and-forget; upload failures are ignored.
            }
        });
    }

    public Func<global::Brabevex.Engine.Reason.Session, string, CancellationToken, Task<string>> BuildRespond()
    {
        var language = new English();
        // The research fetcher is passed only when AutoResearch is on.
        var fetcher = _options.AutoResearch ? Fetcher : null;
        // Null before any pull, which builds a respond function without a Tier 1 snapshot.
        var tier1 = _loader?.Current;
        return Chat.BuildRespond(
            _store,
            language,
            fetcher,
            null,
            null,
            null,
            _options.StateDirectory,
            null,
            null,
            tier1,
            false,
            null,
            false);
    }

    public void Dispose()
    {
        // Only what this class created is disposed; the store is disposed by the model handle.
        Fetcher?.Dispose();
        _http.Dispose();
        (_uploader as IDisposable)?.Dispose();
    }
}
