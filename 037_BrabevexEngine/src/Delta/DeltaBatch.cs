using System;
using System.Collections.Generic;

namespace Brabevex.Engine.Delta;

/// <summary>
/// One alias observation linking an alias surface to a canonical surface, with the source's
/// reliability and the hour it was seen; all four values must be set at construction.
/// </summary>
public sealed record Tier1AliasDelta
{
    /// <summary>Canonical form (entity surface).</summary>
    public required string CanonicalSurface { get; init; }
    /// <summary>Alias form (alias surface).</summary>
    public required string AliasSurface { get; init; }
    /// <summary>Source reliability (0-255).</summary>
    public required byte SourceReliability { get; init; }
    /// <summary>Observation hour.</summary>
    public required DateTimeOffset ObservedAtHour { get; init; }
}

/// <summary>
/// Batch of Tier-1 deltas with optional alias records.
/// </summary>
public sealed record DeltaBatch(IReadOnlyList<Tier1Delta> Deltas, IReadOnlyList<Tier1AliasDelta>? Aliases = null);
