namespace AlnoVio.Indexing;

/// <summary>How a path index is kept up to date.</summary>
public enum IndexingMode
{
    None,
    Consistent,
    Lazy,
    Log,
    Complete,
    Automatic,
    /// <summary>The SQL name for <see cref="None"/>.</summary>
    Off = None,
}
