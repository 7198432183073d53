namespace AlnoVio.Transactions;

/// <summary>Whether a snapshot sees the present or a past moment.</summary>
public enum SnapshotKind
{
    Current,
    AsOfTime,
}
