namespace AlnoVio.Transactions;

/// <summary>Which versions a history query returns, relative to its time range.</summary>
public enum HistorySlice
{
    All,
    FromTo,
    Between,
    ContainedIn,
    /// <summary>The one version visible at a single instant.</summary>
    AsOf,
}
