namespace AlnoVio.Execution;

/// <summary>
/// The outcome of an online integrity scan: the pages read, the pages never written,
/// and the integrity faults found.
/// </summary>
public sealed record VerificationReport(
    long PagesRead,
    long PagesNeverWritten,
    IReadOnlyList<string> Faults)
{
    /// <summary>True when no integrity faults were found in the scanned pages.</summary>
    public bool IsClean => Faults.Count == 0;
}
