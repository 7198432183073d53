namespace FenbeTix.Core.Git;

/// <summary>
/// Pure helpers over git's object model — the object closure rules shared by fetch (client) and
/// push (server). No I/O, no storage.
/// </summary>
public static class GitObjectGraph
{
    /// <summary>
    /// The object SHAs one object references directly — the edges of the object graph:
    /// <list type="bullet">
    /// <item>commit → its tree and parents</item>
    /// <item>tree → its entries (gitlink commits excluded — those live in other repositories)</item>
    /// <item>annotated tag → the object it points at</item>
    /// <item>blob → none</item>
    /// </list>
    /// </summary>
    public static IEnumerable<string> RequiredObjectShas(GitObject obj)
    {
        switch (obj)
        {
            case GitCommit commit:
                // Only a length-40 string counts as a SHA, so an empty or malformed tree or parent
                // SHA is skipped rather than reported missing.
                if (IsSha(commit.TreeSha)) yield return commit.TreeSha;
                foreach (var parent in commit.ParentShas)
                    if (IsSha(parent)) yield return parent;
                break;
            case GitTree tree:
                foreach (var entry in tree.Entries)
                    if (!entry.IsGitLink && IsSha(entry.Sha)) yield return entry.Sha;
                break;
            case GitTag tag:
                if (IsSha(tag.ObjectSha)) yield return tag.ObjectSha;
                break;
        }
    }

    /// <summary>
    /// Depth-1 closure check: for every object in the set, every object it directly references must
    /// be present in the set or in <paramref name="alreadyHave"/> (objects the receiving side already
    /// stores). Returns the referenced SHAs that resolve nowhere.
    ///
    /// Deliberately single-level: only direct references are checked, not a full connectivity walk.
    /// </summary>
    public static HashSet<string> MissingRequiredShas(
        IEnumerable<GitObject> objects,
        ISet<string>? alreadyHave = null)
    {
        // Case-insensitive, so upper- and lowercase hex forms of one SHA match. Objects with an
        // empty Sha add nothing to the available set.
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var obj in objects)
            if (!string.IsNullOrEmpty(obj.Sha)) available.Add(obj.Sha);
        if (alreadyHave is not null) available.UnionWith(alreadyHave);

        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The objects are enumerated a second time here, so pass a collection that can be
        // re-enumerated.
        foreach (var obj in objects)
            foreach (var sha in RequiredObjectShas(obj))
                if (!available.Contains(sha)) missing.Add(sha);
        return missing;
    }

    /// <summary>
    /// The gitlink-(submodule-)safe fetch negotiation: entries of <paramref name="newTree"/> whose
    /// (name, sha) pair exists unchanged in <paramref name="oldTree"/> need no transfer — the client
    /// already has those objects. Gitlink entries are excluded: they are commits in another
    /// repository and are never fetched.
    /// </summary>
    public static IEnumerable<string> UnchangedEntryShas(GitTree newTree, GitTree? oldTree)
    {
        // With no old tree nothing can be skipped, so every entry has to be sent.
        if (oldTree is null) yield break;

        var oldByName = new Dictionary<string, string>(StringComparer.Ordinal);
        // If a name repeats, the last entry wins. Names compare case-sensitively, while SHAs
        // compare ignoring case.
        foreach (var entry in oldTree.Entries) oldByName[entry.Name] = entry.Sha;

        foreach (var entry in newTree.Entries)
            if (!entry.IsGitLink
                && IsSha(entry.Sha)
                && oldByName.TryGetValue(entry.Name, out var oldSha)
                && string.Equals(oldSha, entry.Sha, StringComparison.OrdinalIgnoreCase))
                yield return entry.Sha;
    }

    /// <summary>
    /// Checks length only, not whether the characters are hex.
    /// </summary>
    private static bool IsSha(string? sha) => sha is { Length: 40 };
}
