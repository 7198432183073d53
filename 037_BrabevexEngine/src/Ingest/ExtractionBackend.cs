namespace Brabevex.Engine.Ingest;

/// <summary>
/// Which triple-extraction strategy produced (or should produce) a sentence's triples.
/// </summary>
public enum ExtractionBackend : byte
{
    /// <summary>
    /// The NL grammar-chunker emission path
    /// (<c>ArticleIngester.TryExtractLearnedTriples</c> — the VP-chunk + backward-subject walk).
    /// </summary>
    Dependency = 0,
}
