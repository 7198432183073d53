using System.Text.Json;
using Brabevex.Engine.Compose.Forms;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Research;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// Real <see cref="IArticleRawBlocks"/> adapter (plan 037 P5 + spec 090) reading a
/// <see cref="ResearchArticleSource"/> article's raw prose blocks back from its on-disk
/// <c>&lt;cache root&gt;/&lt;host&gt;/&lt;hash&gt;.jsonl</c> file.
///
/// <para><b>Why this re-reads the file at compose time rather than threading content through the
/// store:</b> this is the SAME document the KG's
/// <c>ArticleChunkingProcessor</c>/<c>ArticleMarkdownProcessor</c> ingest walks and embed in the
/// substrate plane — the only plane whose persistence is allowed to carry content. The store-backed
/// <c>ArticleProvenanceStore</c> (spec 072 §3.8) records pointer/description/provenance only and never
/// holds content; reading the recorded source file back is the only content path that doesn't
/// violate the R-056 confinement (see <see cref="IArticleRawBlocks"/> for the full rationale).
/// This path is identical to <c>ResearchArticleSource.GetRawSentences</c>'s internal
/// <c>ExtractProse</c> read — same filtering (skip <c>"header":true</c> rows, parse each line's
/// <c>"text"</c> field, skip empties and the first parse-error line which is the envelope header).</para>
///
/// <para>Unlike <c>GetRawSentences</c> this does NOT sentence-split or filter trailing-boilerplate
/// headings — the compose pass needs the WHOLE prose body (a proposition can surface from anywhere
/// in the article, including its trailing See-Also section), so this returns every prose block as
/// extracted from the file.</para>
/// </summary>
public sealed class UrlCacheRawBlocks : IArticleRawBlocks
{
    /// <summary>
    /// Null is passed through to CachePathForSource unchanged, so the resolution of a missing root
    /// lives there and not here.
    /// </summary>
    private readonly string? _cacheRoot;

    /// <param name="cacheRoot">
    /// The cache root the file was written under; <c>null</c> resolves exactly as
    /// <c>ResearchArticleSource</c>/<c>FetchToolRegistration</c>' ingest path do.
    /// </param>
    public UrlCacheRawBlocks(string? cacheRoot = null) => _cacheRoot = cacheRoot;

    /// <inheritdoc/>
    public IReadOnlyList<string> GetRawBlocks(Article? article)
    {
        // The Article? parameter comes from the interface shape; a null article is rejected here
        // instead of reaching the path helper.
        ArgumentNullException.ThrowIfNull(article);
        return ReadBlocks(
            IngestHelpers.CachePathForSource(article.Source, _cacheRoot));
    }

    /// <inheritdoc/>
    public IReadOnlyList<CachedPage> FindCached(IReadOnlyList<string> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        // An empty phrase would match no page anyway (ContainsRun rejects it), so return early and
        // skip the directory scan.
        if (words.Count == 0) return Array.Empty<CachedPage>();

        // CachePathForSource(anySource) yields <cacheRoot>/<hostKey>/<hash>.jsonl — pass any string;
        // only the DIRECTORY is used, to scan every cached page for this host. The query derives no
        // usable URL, so the catch-all reads the host's whole cache (cap-N) and lets the CALLER
        // fuzzy-match in-memory.
        var dir = Path.GetDirectoryName(IngestHelpers.CachePathForSource(
            "https://x", _cacheRoot));
        // Directory.Exists followed by GetFiles can still race with a deletion, which is why the
        // listing sits inside the try and any I/O or permission failure yields an empty result.
        string[] files;
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return Array.Empty<CachedPage>();
            files = Directory.GetFiles(dir, "*.jsonl");
        }
        catch (IOException) { return Array.Empty<CachedPage>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<CachedPage>(); }

        // Read + RUN-MATCH (NOT subset) under this host dir. `dir` is ALREADY host-scoped, which IS
        // the host gate — no post-hoc host filter needed. Membership means CONTAINS the whole phrase
        // as a contiguous run (the noun phrase baked in order, e.g. "basic income" inside
        // "available basic income survey"), exactly how IngestSpineResolver's segment gate (3)
        // treats a N-gram span. Shared words are NECESSARY BUT NOT SUFFICIENT — the subset test let
        // "a world map of 1852"/"metrage of color film" pass `{color}` and supply false page-warrant.
        var matches = new List<CachedPage>();
        // Files come back in file-system order, so which pages fill the cap of eight depends on
        // that order, not on match quality.
        foreach (var file in files)
        {
            // The cap is checked before reading the file, so at most eight pages are ever parsed;
            // non-matching files cost only a name split.
            if (matches.Count >= 8)
                break;
            // The page slug IS its URL's filename (https://en.wikipedia.org/wiki/Apple → Apple,
            // Pulp Fiction → Pulp_Fiction, or hyphenated). Segment it with the same separators the
            // word split uses, using the RAW filename — NOT the normalized cache-match key, which
            // may LOSE the title (Pulp_Fiction.jsonl → "pulp-fiction", in NEITHER family). Then the
            // membership question is whether the page's slug tokens CONTAIN the query words as a
            // contiguous run (ContainsRun). E.g. page slug [available,basic,income,survey] contains
            // the query ['basic','income'] as a run → published.
            var slugRun = Path.GetFileNameWithoutExtension(file)
                .ToLowerInvariant()
                .Replace('-', ' ').Replace('_', ' ').Replace('.', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The query words are compared ordinally against a lower-cased slug, so a caller must
            // pass lower-case words or nothing will match.
            if (!ContainsRun(slugRun, words)) continue;
            // A file that matches by name but yields no prose blocks is dropped instead of being
            // added with an empty list.
            var blocks = ReadBlocks(file);
            if (blocks is not null)
                matches.Add(new CachedPage(Path.GetFileName(file), blocks));
        }
        // An empty list, never null, means no page matched.
        return matches;
    }

    /// <summary>
    /// True when <paramref name="words"/> CONTAINS <paramref name="phrase"/> as a contiguous ordered
    /// run — the same membership test <c>IngestSpineResolver</c>'s segment gate applies to its
    /// N-gram spans, reused here for the cache-page warrant.
    /// </summary>
    private static bool ContainsRun(IReadOnlyList<string> words, IReadOnlyList<string> phrase)
    {
        if (phrase.Count == 0) return false;
        // The loop bound makes a phrase longer than the slug return false without indexing out of
        // range; for example, 4 slug words and a 2-word phrase try start positions 0 through 2.
        for (int i = 0; i <= words.Count - phrase.Count; i++)
        {
            bool match = true;
            for (int j = 0; j < phrase.Count; j++)
                if (!string.Equals(words[i + j], phrase[j], StringComparison.Ordinal)) { match = false; break; }
            if (match) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the prose blocks from one cached page file — the exact per-line extraction as
    /// <c>ResearchArticleSource.GetRawSentences</c>' internal <c>ExtractProse</c>: per-line JSON
    /// parse of the <c>"text"</c> field, skipping the envelope header line and parse-error lines,
    /// skipping empties, repairing mojibake. Returns null when the file is unreadable or
    /// yields no blocks.
    /// </summary>
    private static IReadOnlyList<string>? ReadBlocks(string path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return null;
            lines = File.ReadAllLines(path);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }

        var blocks = new List<string>();
        foreach (var line in lines)
        {
            // This is a plain substring test on the raw line, so a header row written with a space
            // after the colon would not be skipped.
            if (line.Contains("\"header\":true", StringComparison.Ordinal)) continue;
            var text = ResearchEnvelope.ExtractJsonStringField(line, "text");
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Mojibake is repaired only after the emptiness check, so a line that is blank before
            // repair is never kept.
            text = MarkdownClean.RepairMojibake(text!);
            blocks.Add(text);
        }
        // Null, not an empty list, signals "no usable content", matching the missing and
        // unreadable file cases.
        return blocks.Count > 0 ? blocks : null;
    }
}
