namespace AlnoVio.Execution;

/// <summary>The transaction-control statements a session can replay.</summary>
public enum TransactionControlKind
{
    /// <summary>
    /// The numbers are pinned so that reordering the members doesn't renumber them.
    /// </summary>
    Begin = 0,
    Commit = 1,
    Rollback = 2,
    Savepoint = 3,
    Release = 4,
}
