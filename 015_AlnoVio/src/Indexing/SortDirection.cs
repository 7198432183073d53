namespace AlnoVio.Indexing;

/// <summary>The order of an index key column.</summary>
public enum SortDirection
{
    Ascending,
    Descending,
}
