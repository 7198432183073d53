/*
 * Keeps two in-memory sets of (cause, effect) surface pairs, dismissed and approved, and answers
 * the miner's dismissal check through ICoocDismissals. Every key passes through Norm, so lookups
 * ignore case and surrounding whitespace. Import rebuilds both sets from saved lists.
 */
namespace Brabevex.Engine.Mining;

/// <summary>Persists which co-occurrence candidates the human has dismissed,
/// so the miner never re-proposes them.</summary>
public sealed class CoocCandidateLedger : ICoocDismissals
{
    /// <summary>
    /// Pair order matters: (rain, flood) and (flood, rain) are different keys.
    /// </summary>
    private readonly HashSet<(string, string)> _dismissed = new();
    private readonly HashSet<(string, string)> _approved = new();

    public bool IsDismissed(string causeSurface, string effectSurface) =>
        _dismissed.Contains(Norm(causeSurface, effectSurface));

    /// <summary>
    /// Dismissing an already-dismissed pair, even as " Rain ", leaves DismissedCount unchanged.
    /// </summary>
    public void Dismiss(string causeSurface, string effectSurface) =>
        _dismissed.Add(Norm(causeSurface, effectSurface));

    public void MarkApproved(string causeSurface, string effectSurface) =>
        _approved.Add(Norm(causeSurface, effectSurface));

    public int DismissedCount => _dismissed.Count;
    public int ApprovedCount => _approved.Count;

    /// <summary>
    /// Returns a fresh list in unspecified HashSet order.
    /// </summary>
    public IReadOnlyCollection<(string CauseSurface, string EffectSurface)> Dismissed =>
        _dismissed.ToList();

    public IReadOnlyCollection<(string CauseSurface, string EffectSurface)> Approved =>
        _approved.ToList();

    /// <summary>Replace the ledger contents wholesale — used when restoring
    /// persisted dismissed/approved candidates at load time.</summary>
    public void Import(
        IEnumerable<(string CauseSurface, string EffectSurface)> dismissed,
        IEnumerable<(string CauseSurface, string EffectSurface)> approved)
    {
        ArgumentNullException.ThrowIfNull(dismissed);
        ArgumentNullException.ThrowIfNull(approved);
        // If a later element holds a null string, Norm throws after this clear, leaving only the
        // pairs added so far.
        _dismissed.Clear();
        _approved.Clear();
        foreach ((string c, string e) in dismissed) _dismissed.Add(Norm(c, e));
        foreach ((string c, string e) in approved) _approved.Add(Norm(c, e));
    }

    /// <summary>
    /// Null parts throw here, so IsDismissed throws rather than returning false.
    /// </summary>
    private static (string, string) Norm(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return (a.Trim().ToLowerInvariant(), b.Trim().ToLowerInvariant());
    }
}
