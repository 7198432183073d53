namespace AlnoVio.Execution.Vectorized;

/// <summary>
/// A comparison resolved to a type, so the test of a <c>CompareTo</c> sign lives
/// in one place.
/// </summary>
internal interface IComparisonOperator
{
    /// <summary>Whether a <c>CompareTo</c> sign satisfies the comparison.</summary>
    abstract static bool Matches(int comparison);
}
