/*
 * Wraps a live fetcher, passes every call through unchanged and saves successful bodies to disk in
 * the layout `FrozenCorpusFetcher` reads. Skims are saved by URL and fetch bodies by cache key,
 * both through `FileNameFor`, so a later replay finds the same files.
 */
namespace Brabevex.Engine.External.Research;

/// <summary>
/// Wraps a live fetcher and records each passing body under the frozen dialect
/// (<c>skim/&lt;slug&gt;.md</c> keyed by URL, <c>fetch/&lt;slug&gt;.body</c> keyed
/// by cache key). The paired <see cref="FrozenCorpusFetcher"/> replays the
/// recorded crawl.
/// </summary>
public sealed class RecordingResearchFetcher : Brabevex.Engine.Research.IResearchFetcher
{
    private readonly Brabevex.Engine.Research.IResearchFetcher _inner;
    private readonly string _root;

    public RecordingResearchFetcher(Brabevex.Engine.Research.IResearchFetcher inner, string root)
    {
        _inner = inner ?? throw new System.ArgumentNullException(nameof(inner));
        _root = string.IsNullOrWhiteSpace(root)
            ? throw new System.ArgumentException("root required", nameof(root))
            : root;
    }

    public async System.Threading.Tasks.Task<string> SkimUrlAsync(string url, System.Threading.CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(url);
        // Only a non-empty skim is written, and an existing file with the same name is
        // overwritten. The body is returned whether or not it was saved.
        var body = await _inner.SkimUrlAsync(url, ct).ConfigureAwait(false);
        if (body.Length > 0)
        {
            var dir = FrozenCorpusFetcher.SkimDir(_root);
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(dir, FrozenCorpusFetcher.FileNameFor(url) + ".md"), body);
        }

        return body;
    }

    public async System.Threading.Tasks.Task<Brabevex.Engine.Research.FetchOutcome> FetchAsync(
        Brabevex.Engine.Research.ResearchFetch rf,
        string? apiKey = null,
        System.TimeSpan? timeout = null,
        System.Threading.CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(rf);
        var outcome = await _inner.FetchAsync(rf, apiKey, timeout, ct).ConfigureAwait(false);
        // Only `Ok` outcomes are saved; errors are returned unchanged and leave nothing on disk,
        // so a replay reports them as `NotFound`.
        if (outcome is Brabevex.Engine.Research.FetchOutcome.Ok ok)
        {
            var dir = FrozenCorpusFetcher.FetchDir(_root);
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(dir, FrozenCorpusFetcher.FileNameFor(rf.CacheKey) + ".body"),
                ok.Value.Body);
        }

        return outcome;
    }
}
