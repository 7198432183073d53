namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
    /// <summary>Adds <paramref name="name"/> to the columns read from <paramref name="source"/>.</summary>
    private static void MarkRead(Dictionary<int, HashSet<string>> read, int source, string name)
    {
        if (!read.TryGetValue(source, out var columns))
        {
            columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            read[source] = columns;
        }
        columns.Add(name);
    }
}
