/*
 * Replays a recorded crawl from disk instead of fetching live. Skimmed pages are read from `skim/`
 * by URL and fetch bodies from `fetch/` by cache key. Both use the file name from `FileNameFor`,
 * which `RecordingResearchFetcher` also uses when writing, so a recorded crawl and its replay
 * agree on paths.
 */
namespace Brabevex.Engine.External.Research;

/// <summary>
/// Replays a frozen crawl (<c>skim/</c> + <c>fetch/</c>) written by
/// <see cref="RecordingResearchFetcher"/> (GROUND-BENCH-319). File names are
/// derived (URL slug + stable 12-hex hash).
/// </summary>
public sealed class FrozenCorpusFetcher : Brabevex.Engine.Research.IResearchFetcher
{
    private readonly string _root;

    public FrozenCorpusFetcher(string root)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
    }

    public static string SkimDir(string root) => System.IO.Path.Combine(root, "skim");
    public static string FetchDir(string root) => System.IO.Path.Combine(root, "fetch");

    /// <summary>Stable, human-greppable file name for a frozen URL/cache key.</summary>
    public static string FileNameFor(string key)
    {
        System.ArgumentNullException.ThrowIfNull(key);
        var hash = System.Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(key)))
            .ToLowerInvariant()[..12];
        var sb = new System.Text.StringBuilder();
        foreach (var c in key)
        {
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            if (sb.Length >= 48) break;
        }
        return sb.ToString().Trim('-') + "-" + hash;
    }

    public System.Threading.Tasks.Task<string> SkimUrlAsync(string url, System.Threading.CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(url);
        // A missing file reads as an empty string, which matches the recorder skipping empty
        // bodies.
        var path = System.IO.Path.Combine(SkimDir(_root), FileNameFor(url) + ".md");
        return System.Threading.Tasks.Task.FromResult(
            System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty);
    }

    public System.Threading.Tasks.Task<Brabevex.Engine.Research.FetchOutcome> FetchAsync(
        Brabevex.Engine.Research.ResearchFetch rf,
        string? apiKey = null,
        System.TimeSpan? timeout = null,
        System.Threading.CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(rf);
        var path = System.IO.Path.Combine(FetchDir(_root), FileNameFor(rf.CacheKey) + ".body");
        // A missing body becomes a `NotFound` error carrying the request's source and topic, not
        // an exception.
        if (!System.IO.File.Exists(path))
            return System.Threading.Tasks.Task.FromResult<Brabevex.Engine.Research.FetchOutcome>(
                new Brabevex.Engine.Research.FetchOutcome.Err(
                    new Brabevex.Engine.Research.FetchError.NotFound(rf.Source, rf.Topic)));
        return System.Threading.Tasks.Task.FromResult<Brabevex.Engine.Research.FetchOutcome>(
            new Brabevex.Engine.Research.FetchOutcome.Ok(
                new Brabevex.Engine.Research.FetchResult(
                    System.IO.File.ReadAllText(path), rf.Source, rf.Topic, rf.PelberoUrl)));
    }
}
