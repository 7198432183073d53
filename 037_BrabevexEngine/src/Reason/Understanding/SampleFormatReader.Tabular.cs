namespace Brabevex.Engine.Reason.Understanding;

public static partial class SampleFormatReader
{
    /// <summary>
    /// Genuine tabular shape: at least two non-blank lines, a delimiter that splits them into 2+
    /// cells, and every line holding the same cell count under that delimiter.
    /// </summary>
    private static bool LooksTabular(string payload)
    {
        List<string> lines = payload.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => l.Trim().Length > 0)
            .ToList();
        if (lines.Count < 2) { return false; }
        if (InferDelimiter(lines) is not char delim) { return false; }
        int columns = SplitRow(lines[0], delim).Count;
        return columns >= 2 && lines.All(l => SplitRow(l, delim).Count == columns);
    }
}
