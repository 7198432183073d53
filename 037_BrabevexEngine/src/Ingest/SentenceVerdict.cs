namespace Brabevex.Engine.Ingest;

/// <summary>
/// Wire-shape verdict on whether a single sentence is gnosiēs-plausible.
/// <c>Keep</c> = pass through; the three drop variants report why the sentence was dropped.
/// </summary>
public abstract record SentenceVerdict
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so a
    /// switch over these four cases is complete.
    /// </summary>
    private SentenceVerdict() { }

    public abstract string Tag { get; }

    /// <summary>Sentence is gnosiēs-plausible; pass through to publish.</summary>
    public sealed record Keep : SentenceVerdict
    {
        /// <summary>
        /// Record equality is value-based, so this shared instance equals any other Keep; it only
        /// spares allocations.
        /// </summary>
        public static readonly Keep Instance = new();
        public override string Tag => "keep";
    }

    /// <summary>Sentence is editorial chrome / repair leftover; drop.</summary>
    public sealed record Chrome : SentenceVerdict
    {
        public static readonly Chrome Instance = new();
        public override string Tag => "chrome";
    }

    /// <summary>Sentence has too few content words; drop.</summary>
    public sealed record TooShort(int ContentWords) : SentenceVerdict
    {
        /// <summary>
        /// Tag is the same for every count; ContentWords carries the number.
        /// </summary>
        public override string Tag => "short";
    }

    /// <summary>No finite verb recognised; drop.</summary>
    public sealed record NoFiniteVerb : SentenceVerdict
    {
        public static readonly NoFiniteVerb Instance = new();
        public override string Tag => "no-verb";
    }
}
