namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Outcome of re-reading a composed sentence against the stored facts: every edge backed, no
/// triples extracted, or a drift (the first unbacked edge or skip reason, with its object when
/// known).
/// </summary>
public abstract record VerifyVerdict
{
    private VerifyVerdict() { }

    /// <summary>At least one edge is backed by a stored row and none drifts.</summary>
    public sealed record Backed : VerifyVerdict;

    /// <summary>The extractor produced no triples from the sentence.</summary>
    public sealed record NoTriples : VerifyVerdict;

    /// <summary>An edge no stored row backs (or the extractor's skip reason).</summary>
    public sealed record Drift(string Reason, string? Obj = null) : VerifyVerdict;
}
