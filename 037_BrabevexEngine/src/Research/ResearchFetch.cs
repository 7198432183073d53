namespace Brabevex.Engine.Research;

using Brabevex.Engine.Substrate;

/// <summary>
/// One collector fetch slot: what to ask the research service for, where the
/// result should land, and why. Topic-grain, not page-grain.
///
/// <para><see cref="Source"/> is the truthful origin of the fetch.</para>
/// </summary>
public sealed record ResearchFetch(
    string Topic,
    SourceKind Source,
    string? PelberoUrl,
    string CacheKey,
    string GapOrigin,
    string Reasoning,
    float Score);
