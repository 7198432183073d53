using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Aggregator;

/// <summary>
/// One grouped claim with its observation counts, ready to be checked
/// against a <see cref="Tier1Threshold"/> and promoted.
/// </summary>
public sealed record PromotionCandidate(
    string Subject,
    TripleRelation Relation,
    string Verb,
    string Object,
    int TotalObservations,
    int DistinctSubmitters,
    int DistinctHosts)
{
    public int DistinctTrustedHosts { get; init; }

    /// <summary>
    /// All four minimums must hold. DistinctTrustedHosts defaults to 0 unless it is set with init,
    /// so a non-zero trusted-host minimum rejects candidates that don't set it.
    /// </summary>
    public bool MeetsThreshold(Tier1Threshold threshold)
        => TotalObservations >= threshold.MinTotalObservations
           && DistinctSubmitters >= threshold.MinDistinctSubmitters
           && DistinctHosts >= threshold.MinDistinctHosts
           && DistinctTrustedHosts >= threshold.MinDistinctTrustedHosts;
}
