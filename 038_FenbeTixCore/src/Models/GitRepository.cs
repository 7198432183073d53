namespace FenbeTix.Core.Models;

/// <summary>A hosted git repository's clone-pack record.</summary>
public class GitRepository
{
    /// <summary>Segment catalog; null on repositories stored before it existed.</summary>
    public List<ClonePackSegment>? ClonePacks { get; set; }
    public string? ClonePackFileId { get; set; }
    public int? ClonePackObjectCount { get; set; }
    public int ClonePackCommitsSinceCompact { get; set; }
}
