namespace Brabevex.Engine.Grammar;

public static partial class Coref
{
    // A cluster is topical when one of its canonical words is a topic token (the same word split
    // BestTopicCluster scores by); no topic means no cluster is topical.
    private static bool ClusterIsTopic(CorefCluster cluster, string[]? topicTokens)
    {
        if (topicTokens is null || topicTokens.Length == 0) return false;
        var words = cluster.Canonical.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var t in topicTokens)
            if (Array.IndexOf(words, t) >= 0) return true;
        return false;
    }
}
