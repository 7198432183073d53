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
}
