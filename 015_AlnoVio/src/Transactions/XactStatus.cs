namespace AlnoVio.Transactions;

/// <summary>A transaction's outcome, stored as 2 bits per xid in the commit log.</summary>
public enum XactStatus : byte
{
    InProgress = 0,
    Committed = 1,
    Aborted = 2,
}
