namespace Elvitia.Markdown.Services;

/// <summary>
/// Outcome of a write: the file's blob sha after it, the commit made (empty when nothing was
/// committed) and the branch.
/// </summary>
public sealed record FenbeTixCommitResult(string BlobSha, string CommitSha, string Branch);
