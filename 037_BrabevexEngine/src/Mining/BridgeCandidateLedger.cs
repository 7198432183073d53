namespace Brabevex.Engine.Mining;

/// <summary>Persists which bridge candidates the human has dismissed, so the
/// miner never proposes them again.</summary>
public sealed class BridgeCandidateLedger : IBridgeDismissals
{
    /// <summary>
    /// Both sets hold trimmed, lower-cased pairs, so lookups ignore case and surrounding
    /// whitespace.
    /// </summary>
    private readonly HashSet<(string, string)> _dismissed = new();
    /// <summary>
    /// Approved pairs are kept apart from dismissed ones; IsDismissed checks only the dismissed
    /// set.
    /// </summary>
    private readonly HashSet<(string, string)> _approved = new();

    public bool IsDismissed(string nlConcept, string codeSymbol) =>
        _dismissed.Contains(Norm(nlConcept, codeSymbol));

    public void Dismiss(string nlConcept, string codeSymbol) =>
        _dismissed.Add(Norm(nlConcept, codeSymbol));

    /// <summary>Record that a candidate was approved + committed. Used by the
    /// persistence layer so approved-and-applied candidates don't reappear.</summary>
    public void MarkApproved(string nlConcept, string codeSymbol) =>
        _approved.Add(Norm(nlConcept, codeSymbol));

    public int DismissedCount => _dismissed.Count;
    public int ApprovedCount => _approved.Count;

    /// <summary>
    /// Returns a fresh copy of the normalised pairs, not the original spelling, so later changes to
    /// the ledger don't show in it.
    /// </summary>
    public IReadOnlyCollection<(string NlConcept, string CodeSymbol)> Dismissed =>
        _dismissed.ToList();

    public IReadOnlyCollection<(string NlConcept, string CodeSymbol)> Approved =>
        _approved.ToList();

    /// <summary>Replace the ledger contents wholesale — used when restoring
    /// persisted dismissed/approved candidates at load time.</summary>
    public void Import(
        IEnumerable<(string NlConcept, string CodeSymbol)> dismissed,
        IEnumerable<(string NlConcept, string CodeSymbol)> approved)
    {
        ArgumentNullException.ThrowIfNull(dismissed);
        ArgumentNullException.ThrowIfNull(approved);
        // Both sets are cleared before either input is read, so an exception partway leaves the
        // ledger partly filled.
        _dismissed.Clear();
        _approved.Clear();
        foreach ((string nl, string code) in dismissed) _dismissed.Add(Norm(nl, code));
        foreach ((string nl, string code) in approved) _approved.Add(Norm(nl, code));
    }

    private static (string, string) Norm(string concept, string symbol)
    {
        ArgumentNullException.ThrowIfNull(concept);
        ArgumentNullException.ThrowIfNull(symbol);
        // ToLowerInvariant keeps matching independent of the current culture.
        return (concept.Trim().ToLowerInvariant(), symbol.Trim().ToLowerInvariant());
    }
}
