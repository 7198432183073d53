namespace AlnoVio.Transactions;

/// <summary>A read-only view of a list, sorted ascending when it is wrapped.</summary>
public sealed class AscendingList<T> : IReadOnlyList<T>
{
    private readonly List<T> _items;

    public AscendingList(List<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        items.Sort();
        _items = items;
    }

    public T this[int index] => _items[index];

    public int Count => _items.Count;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
