namespace Brabevex.Engine.Ingest;

/// <summary>
/// Per-run counters reported by <see cref="JsonlIngest"/>. Summaries from several files add up
/// through the <c>+</c> operator.
/// </summary>
public sealed record IngestSummary
{
    public int Frames { get; set; }

    public int Tags { get; set; }

    public int Triples { get; set; }

    public int Turns { get; set; }

    public int QaPairs { get; set; }

    public int UnknownLines { get; set; }

    public int MalformedLines { get; set; }

    /// <summary>
    /// Returns a new summary and leaves both operands unchanged, so a running total can be built
    /// from per-file deltas.
    /// </summary>
    public static IngestSummary operator +(IngestSummary a, IngestSummary b) => new()
    {
        Frames = a.Frames + b.Frames,
        Tags = a.Tags + b.Tags,
        Triples = a.Triples + b.Triples,
        Turns = a.Turns + b.Turns,
        QaPairs = a.QaPairs + b.QaPairs,
        UnknownLines = a.UnknownLines + b.UnknownLines,
        MalformedLines = a.MalformedLines + b.MalformedLines,
    };
}
