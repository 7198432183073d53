namespace Elvitia.Markdown.Services;

/// <summary>
/// The FenbeTix server calls the docs panel needs.
/// </summary>
public interface IFenbeTixApi
{
    Task<IReadOnlyList<FenbeTixRepo>> ListRepositoriesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<FenbeTixBranch>> ListBranchesAsync(string owner, string slug, CancellationToken ct = default);

    /// <summary>One level of the tree at <paramref name="path"/> ("" for the root).</summary>
    Task<IReadOnlyList<FenbeTixTreeEntry>> GetTreeAsync(string owner, string slug, string branch, string path,
        CancellationToken ct = default);

    /// <summary>Null when the branch has no such file.</summary>
    Task<FenbeTixFile?> GetFileAsync(string owner, string slug, string branch, string path,
        CancellationToken ct = default);

    Task<FenbeTixCommitResult> WriteFileAsync(string owner, string slug, string branch, string path,
        string content, string message, CancellationToken ct = default);
}
