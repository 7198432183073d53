namespace Brabevex.Engine.Ingest;

/// <summary>
/// Why an <see cref="Quality.Assess"/> call refused to keep a document.
/// </summary>
public abstract record RejectReason
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records below, so the set of reasons
    /// is closed.
    /// </summary>
    private RejectReason()
    {
    }

    /// <summary>Sentence count below the per-page minimum.</summary>
    public sealed record TooShort(int Sentences, int Min) : RejectReason;

    /// <summary>Disambiguation page (source contains <c>_(disambiguation)</c> or ends in <c>/disambiguation</c>).</summary>
    public sealed record Disambiguation() : RejectReason
    {
        /// <summary>
        /// Reasons without data share one instance; record equality still compares them by value.
        /// </summary>
        public static readonly Disambiguation Instance = new();
    }

    /// <summary>List-of article (URL contains <c>List_of</c> / <c>Lists_of</c>).</summary>
    public sealed record ListArticle() : RejectReason
    {
        public static readonly ListArticle Instance = new();
    }

    /// <summary>Link density &gt; 50 % (mostly <c>[[…]]</c> chrome).</summary>
    public sealed record LinkHeavy(byte Density) : RejectReason;

    /// <summary>Generic "couldn't parse the bytes" failure.</summary>
    public sealed record ParseFailed() : RejectReason
    {
        public static readonly ParseFailed Instance = new();
    }

    /// <summary>
    /// Source format isn't a known <see cref="IngestContentFormat"/> and no
    /// explicit <c>--format html|text</c> override was given.
    /// </summary>
    public sealed record UnsupportedFormat(IngestContentFormat Format, string Detail) : RejectReason;
}
