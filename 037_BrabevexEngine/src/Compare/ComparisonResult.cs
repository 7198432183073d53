namespace Brabevex.Engine.Compare;

/// <summary>Cross-subject comparison output. Side-primary: <see cref="SubjA"/> is whichever side
/// appeared first in the user's prompt.
///
/// <para>Everything surfaces through <see cref="Shared"/>, <see cref="PairedDiffs"/>,
/// <see cref="UniqueA"/> and <see cref="UniqueB"/> inside this typed result.</para>
/// </summary>
public sealed record ComparisonResult(
    SubjectFacts SubjA,
    SubjectFacts SubjB,
    IReadOnlyList<string> QualifierTokens,
    ComparisonIntent Intent,
    IReadOnlyList<SharedClaim> Shared,
    IReadOnlyList<PairedDiffClaim> PairedDiffs,
    IReadOnlyList<UniqueClaim> UniqueA,
    IReadOnlyList<UniqueClaim> UniqueB)
{
    /// <summary>Total number of claims the comparison covers. A pure diagnostic, never a score or
    /// acceptance gate. `QualifierTokens` and `Intent` are deliberately NOT included: they're not
    /// relations between the two subjects.</summary>
    public int ClaimCount => Shared.Count + PairedDiffs.Count + UniqueA.Count + UniqueB.Count;
}
