using AlnoVio.Transactions;

namespace AlnoVio.Recovery;

/// <summary>
/// What a timeline recovery produced, and the transaction manager that goes with it.
/// </summary>
/// <remarks>
/// A restore hands back a <see cref="TransactionManager"/> rather than making one per table,
/// because the transaction counter has to be shared across every table the restored database owns.
/// </remarks>
public sealed record RestoreResult(
    int TimelineId,
    Guid DatabaseId,
    RecoveryResult Recovery,
    TransactionManager Transactions);
