namespace AlnoVio.Wal;

/// <summary>Why a WAL scan stopped.</summary>
public enum WalScanStopReason
{
    EndOfRange,
    Truncated,
    MalformedLength,
    StaleEpoch,
    ChecksumMismatch,
    UnknownType,
}
