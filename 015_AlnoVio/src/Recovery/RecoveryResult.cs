using AlnoVio.Primitives;
using AlnoVio.Wal;

namespace AlnoVio.Recovery;

/// <summary>
/// What the startup replay pass did and why it stopped.
/// </summary>
public readonly record struct RecoveryResult(
    Lsn EndOfLog,
    WalScanStopReason StopReason,
    long RecordsScanned,
    long RecordsRedone,
    int CommittedTransactions,
    int AbortedTransactions,
    Xid HighestXid);
