using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Delta;

/// <summary>
/// One triple an instance federates to BRABEVEX Academic (§3.14) — the zero-PII unit of knowledge (§3.17).
/// Carries no <c>EmbeddingHandle</c> by construction: embeddings are per-instance and non-comparable.
/// <see cref="SourceHostHash"/> is the only source handle — never the URL. Names instead of interned
/// ids — the id space is per-instance (§3.12.3).
/// </summary>
public sealed record Tier1Delta
{
    /// <summary>The subject as written, lowercased (see <see cref="DeltaCollector"/>).</summary>
    public required string SubjectSurface { get; init; }

    /// <summary>The semantic relation (§3.8) this claim asserts.</summary>
    public required TripleRelation Relation { get; init; }

    /// <summary>The verb the relation is recorded against — the Tier 1 key component (§3.1.4).</summary>
    public required string VerbLemma { get; init; }

    /// <summary>The object as written, lowercased like <see cref="SubjectSurface"/>; null when the triple
    /// has no object.</summary>
    public string? ObjectSurface { get; init; }

    /// <summary>64-bit hash of the source URL's host — never the URL itself (§3.17.1). 0 for
    /// an origin that carries no absolute URL (<see cref="DeltaCollector.HashHost"/>).</summary>
    public required ulong SourceHostHash { get; init; }

    /// <summary>The hour-granular timestamp the delta was observed at (§3.17.1).</summary>
    public required DateTimeOffset ObservedAtHour { get; init; }

    /// <summary>The originating source's §3.16 reliability (0–100) — the server-side credibility weight.</summary>
    public byte SourceReliability { get; init; }
}
