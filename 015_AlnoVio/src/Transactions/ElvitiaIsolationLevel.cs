namespace AlnoVio.Transactions;

/// <summary>Transaction isolation levels.</summary>
public enum ElvitiaIsolationLevel
{
    /// <summary>
    /// Snapshot is zero, the value an unset isolation level takes.
    /// </summary>
    Snapshot,
    ReadCommitted,
    ReadUncommitted,
}
