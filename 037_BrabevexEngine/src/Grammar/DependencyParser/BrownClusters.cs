namespace Brabevex.Engine.Grammar.DependencyParser;

// Word -> Brown cluster bit-path table, read from "word\tpath" lines.
internal sealed class BrownClusters
{
    private readonly Dictionary<string, string> _paths;

    private BrownClusters(Dictionary<string, string> paths) => _paths = paths;

    public static BrownClusters Load(Stream stream)
    {
        var paths = new Dictionary<string, string>();
        // Disposing the reader also closes the caller's stream.
        using var sr = new StreamReader(stream);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            var tab = line.IndexOf('\t');
            // Lines with no tab, or a tab in the first column, are skipped. A repeated word keeps
            // the last path read.
            if (tab > 0)
                paths[line.Substring(0, tab)] = line.Substring(tab + 1);
        }
        return new BrownClusters(paths);
    }

    // The first n bits of the word's path; "_" for an unknown word.
    public string Prefix(string word, int n)
    {
        if (!_paths.TryGetValue(word, out var p)) return "_";
        // Paths shorter than n come back whole, so words with short paths yield shorter prefixes
        // rather than an error.
        return p.Length > n ? p.Substring(0, n) : p;
    }

    // The word's full path; "_" for an unknown word.
    public string Full(string word) => _paths.TryGetValue(word, out var p) ? p : "_";
}
