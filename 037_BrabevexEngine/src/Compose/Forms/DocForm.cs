namespace Brabevex.Engine.Compose.Forms;

/// <summary>
/// Two structured shapes: a poem's lines each hold a fixed number of syllables, and a
/// document is a list of headed sections each carrying a set of key terms.
/// </summary>
public sealed record VerseStructure(IReadOnlyList<int> SyllablesPerLine)
{
    /// <summary>
    /// Derived from the list, so it can never disagree with it; an empty list gives zero lines.
    /// </summary>
    public int LineCount => SyllablesPerLine.Count;
}

public sealed record DocumentSection(string Heading, IReadOnlyList<string> Terms);

/// <summary>
/// How the grammar (the Wiktionary substrate) reaches the composers that ask
/// <c>Diction.BestFor</c> — derivation tags for seeding the lexicon's scheme, and the
/// raw sense lines a document section draws prose from. An abstraction so the scheme is
/// built once and shared rather than rebuilt at every call site; <see cref="Empty"/> is
/// the fallback when there's no grammar at all, which leaves the scheme with its base
/// tags (and a document clamped inert), just like the offline path.
/// </summary>
public interface IArticleRawBlocks
{
    /// <summary>The article's raw sense/note lines (<c>#</c>/<c>#*</c>), or <c>null</c> if none.</summary>
    IReadOnlyList<string>? GetRawBlocks(Substrate.Article article);

    /// <summary>
    /// Cached grammar pages relevant to these words — the offline pages the polite crawl
    /// saved (substring-matched piped titles), plus the forms a cached inflection table
    /// points at. Default none.
    /// </summary>
    IReadOnlyList<CachedPage> FindCached(IReadOnlyList<string> words) => Array.Empty<CachedPage>();

    /// <summary>
    /// Shared singleton; callers can hand it out instead of null when no grammar is available, so
    /// lookups simply find nothing.
    /// </summary>
    public static IArticleRawBlocks Empty { get; } = new EmptyBlocks();

    /// <summary>
    /// Overrides only GetRawBlocks; FindCached keeps the interface default and returns no pages.
    /// </summary>
    private sealed class EmptyBlocks : IArticleRawBlocks
    {
        /// <summary>
        /// Always null, never an empty list, so callers see "no blocks" exactly as for an article
        /// without sense lines.
        /// </summary>
        public IReadOnlyList<string>? GetRawBlocks(Substrate.Article article) => null;
    }
}

/// <summary>One cached grammar page: an identifying key (a page title, or a declension/conjugation form) and its raw blocks.</summary>
public sealed record CachedPage(string Key, IReadOnlyList<string> Blocks);
